/*
 * Deep copies a MemoryPack-serializable object by serializing it into a growing in-memory buffer
 * and deserializing a new instance from those bytes; null yields null.
 */
using System.Buffers;
using MemoryPack;

namespace Nexus.Retail.Shared.Extensions
{
    public static class ClassExtensions
    {
        public static T MemoryPackDeepCopy<T>(this T source) where T : class
        {
            if (source == null) return null;

            var writer = new ArrayBufferWriter<byte>();

            MemoryPackSerializer.Serialize(writer, source);

            return MemoryPackSerializer.Deserialize<T>(writer.WrittenMemory.Span);
        }
    }
}
