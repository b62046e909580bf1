// Replacement for the unserved package SmartComponents.LocalEmbeddings: an embedding of 32-bit
// floats, compared by cosine similarity.
using System.Runtime.InteropServices;

namespace SmartComponents.LocalEmbeddings;

/// <summary>
/// Views a byte buffer as floats; Similarity gives their cosine, or 0 when either vector is all
/// zeros.
/// </summary>
public readonly struct EmbeddingF32 : IEmbedding<EmbeddingF32>
{
    private readonly ReadOnlyMemory<byte> _buffer;

    public EmbeddingF32(ReadOnlyMemory<byte> buffer) => _buffer = buffer;

    public ReadOnlySpan<float> Values => MemoryMarshal.Cast<byte, float>(_buffer.Span);

    public static int GetBufferByteLength(int dimensions) => dimensions * sizeof(float);

    public static EmbeddingF32 FromModelOutput(ReadOnlySpan<float> input, Memory<byte> buffer)
    {
        input.CopyTo(MemoryMarshal.Cast<byte, float>(buffer.Span));
        return new EmbeddingF32(buffer[..GetBufferByteLength(input.Length)]);
    }

    public float Similarity(EmbeddingF32 other)
    {
        ReadOnlySpan<float> a = Values, b = other.Values;
        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        return normA == 0 || normB == 0 ? 0 : (float)(dot / Math.Sqrt(normA * normB));
    }
}
