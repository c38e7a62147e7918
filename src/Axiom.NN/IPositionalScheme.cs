using Axiom.Core;

namespace Axiom.NN;

/// <summary>Supplies positional information to attention layers.</summary>
public interface IPositionalScheme
{
    /// <summary>Adds positional information to input embeddings.</summary>
    /// <param name="embedding">The input embeddings.</param>
    /// <param name="offset">The position of the first element.</param>
    Tensor EncodeInput(Tensor embedding, int offset);

    /// <summary>Applies positional rotation to queries and keys.</summary>
    /// <param name="query">The query tensor.</param>
    /// <param name="key">The key tensor.</param>
    /// <param name="queryOffset">The position of the first query.</param>
    /// <param name="keyOffset">The position of the first key.</param>
    (Tensor Query, Tensor Key) RotateQueryKey(Tensor query, Tensor key, int queryOffset, int keyOffset);

    /// <summary>Creates an additive bias for attention scores.</summary>
    /// <param name="queryLength">The number of queries.</param>
    /// <param name="keyLength">The number of keys.</param>
    /// <param name="queryOffset">The position of the first query.</param>
    /// <param name="dtype">The tensor element type.</param>
    /// <param name="device">The device the bias is created on.</param>
    Tensor ScoreBias(long queryLength, long keyLength, int queryOffset, Dtype dtype, Device? device);
}
