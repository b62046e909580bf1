namespace SmartComponents.LocalEmbeddings;

/// <summary>
/// Describes functionality to compute and compare embeddings (as a subtype of <see cref="ReadOnlyMemory{float}"/>),
/// without committing to a particular numeric representation.
/// </summary>
/// <typeparam name="TEmbedding">The concrete type of embedding.</typeparam>
public interface IEmbedding<TEmbedding>
{
    /// <summary>
    /// Byte size an implementation needs to hold an embedding of the given dimension count, used to
    /// size the buffer for FromModelOutput.
    /// </summary>
    static abstract int GetBufferByteLength(int dimensions);

    /// <summary>
    /// Yields an embedding whose values are contained with <paramref name="input"/>.
    /// The <paramref name="buffer"/> may be used to store those values.
    /// If <paramref name="input"/> is shorter than the buffer, it is the implementor's responsibility to scale the data.
    /// </summary>
    /// <param name="input">The original embedding values.</param>
    /// <param name="buffer">A buffer (at least big enough to store <c>input.Length * sizeof(<typeparamref name="TEmbedding"/>)</c> which is allocated statically.</param>
    static abstract TEmbedding FromModelOutput(ReadOnlySpan<float> input, Memory<byte> buffer);

    /// <summary>
    /// Computes the similarity of this embedding to another one.
    /// This does not need to be symmetric, but everything else in the framework assumes it is symmetric.
    /// </summary>
    float Similarity(TEmbedding other);
}
