namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// Rotary positional scheme: positions enter the attention scores as a rotation of the
/// query/key head dimensions, with no additive score bias — the positional information
/// lives in the angles.
/// </summary>
/// <remarks>
/// <para>
/// The head vector is treated as <c>HeadDim / 2</c> pairs: dimension <c>j</c> is
/// paired with dimension <c>j + HeadDim/2</c>, and position <c>p</c> rotates each pair by
/// the angle <c>p · theta^(-2j/HeadDim)</c>. The rotated query and key vectors make
/// <c>q · k</c> a function of the relative position <c>p_q - p_k</c>.
/// </para>
/// <para>
/// The rotation is linear, so scaled queries stay correct:
/// <c>rotate(q / sqrt(d)) == rotate(q) / sqrt(d)</c>.
/// </para>
/// </remarks>
public sealed class RotaryPositionalScheme : Module, IPositionalScheme
{
    readonly int headDim;
    readonly int maxLength;
    readonly Tensor cosine;
    readonly Tensor sine;
    readonly Dropout dropout;

    /// <summary>Creates a scheme for per-head vectors of width <paramref name="headDim"/>.</summary>
    public RotaryPositionalScheme(int headDim, int maxLength = 5_000, double dropout = 0.0,
        double theta = 10_000.0, Device? device = null)
        : this(headDim, maxLength, dropout, theta, Dtype.Default, device)
    {
    }

    /// <summary>
    /// Creates a scheme with an explicit table dtype.
    /// </summary>
    public RotaryPositionalScheme(int headDim, int maxLength, double dropout, double theta,
        Dtype dtype, Device? device = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headDim);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);
        // theta is the base of the angle power; values of zero or below are rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(theta);
        // Pairs join dimension j with j + HeadDim/2, so an odd width would leave one dimension
        // unpaired.
        if (headDim % 2 != 0)
        {
            throw new ArgumentException($"RotaryPositionalScheme requires an even headDim, got {headDim}.",
                nameof(headDim));
        }

        this.headDim = headDim;
        this.maxLength = maxLength;

        (var cos, var sin) = BuildTables(headDim, maxLength, theta, dtype, device);
        // The tables are buffers, not parameters: fixed values derived from theta, not learned
        // weights.
        cosine = RegisterBuffer("cosine", cos);
        sine = RegisterBuffer("sine", sin);
        this.dropout = RegisterModule("dropout", new Dropout(dropout));
    }

    /// <summary>Per-head vector width the tables were built for.</summary>
    public int HeadDim => headDim;

    /// <summary>Longest supported sequence — positions beyond this have no table rows.</summary>
    public int MaxLength => maxLength;

    /// <summary>Embedding-table dropout. Positions are carried by the attention rotation.</summary>
    public Tensor EncodeInput(Tensor embedding, int offset)
    {
        ArgumentNullException.ThrowIfNull(embedding);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        // The embedding gets no additive position term, only dropout; positions enter later
        // through RotateQueryKey.
        return dropout.Forward(embedding);
    }

    /// <summary>
    /// Rotates the query and key by their absolute positions, starting at
    /// <paramref name="queryOffset"/> and <paramref name="keyOffset"/> respectively.
    /// </summary>
    public (Tensor Query, Tensor Key) RotateQueryKey(Tensor query, Tensor key, int queryOffset, int keyOffset)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentOutOfRangeException.ThrowIfNegative(queryOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(keyOffset);

        // Query and key offsets are independent, so a block of queries can sit at later positions
        // than the keys it attends to.
        return (Rotate(query, queryOffset), Rotate(key, keyOffset));
    }

    /// <summary>Rotary attention carries its positions in the angles; it adds no score bias.</summary>
    public Tensor? ScoreBias(long queryLength, long keyLength, int queryOffset, Dtype dtype, Device? device) => null;

    /// <summary>The scheme leaves a rank-three <c>[N, T, EmbedDim]</c> shape unchanged.</summary>
    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException(
                $"RotaryPositionalScheme requires a rank-three [N, T, EmbedDim] shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }

        return inputShape;
    }

    /// <remarks>
    /// The <c>[T, HeadDim]</c> cosine and sine tables broadcast against the projection's
    /// leading axes; the rotation is <c>x · cos + rotateHalf(x) · sin</c>.
    /// </remarks>
    Tensor Rotate(Tensor projection, int offset)
    {
        var trailing = projection.Shape[^1];
        if (trailing != headDim)
        {
            throw new ArgumentException(
                $"RotaryPositionalScheme expects a trailing dimension of {headDim}, got {trailing}.",
                nameof(projection));
        }

        // Shape[^2] is the sequence axis, so the projection must be at least [T, HeadDim].
        var seqLen = (int)projection.Shape[^2];
        // Every rotated position must have a table row. For example, with maxLength 5000, offset
        // 4990 and length 16, the call throws.
        if (offset + seqLen > maxLength)
        {
            throw new ArgumentException(
                $"RotaryPositionalScheme covers at most {maxLength} positions, got a length of {seqLen} at offset {offset}.",
                nameof(offset));
        }

        // The tables hold every position up to MaxLength, so narrowing is exact for any
        // feasible offset.
        var cos = cosine.Narrow(0, offset, seqLen);
        var sin = sine.Narrow(0, offset, seqLen);

        // For headDim 4 and x = [a, b, c, d], this gives a·cos − c·sin at index 0 and c·cos +
        // a·sin at index 2, a plane rotation of the pair (a, c).
        return projection.Mul(cos) + RotateHalf(projection).Mul(sin);
    }

    /// <summary>
    /// Applies the half-rotation <c>x → (-x₂, x₁)</c> over the trailing axis: the projection
    /// splits into its leading and trailing <c>HeadDim / 2</c> halves, which are swapped with
    /// the trailing half negated.
    /// </summary>
    Tensor RotateHalf(Tensor projection)
    {
        var halfDim = headDim / 2;
        var half1 = projection.Narrow(projection.Rank - 1, 0, halfDim);
        var half2 = projection.Narrow(projection.Rank - 1, halfDim, halfDim);
        // The negated second half goes first: [a, b, c, d] becomes [-c, -d, a, b].
        return Tensor.Cat([half2.Neg(), half1], projection.Rank - 1);
    }

    /// <summary>
    /// Builds the <c>[maxLength, headDim]</c> cosine and sine tables: row <c>p</c> holds
    /// <c>cos(p · theta^(-2j/HeadDim))</c> for <c>j = 0..HeadDim/2 - 1</c>, duplicated across
    /// both halves so each half lines up with its pair.
    /// </summary>
    static (Tensor Cos, Tensor Sin) BuildTables(int headDim, int maxLength, double theta, Dtype dtype, Device? device)
    {
        var halfDim = headDim / 2;
        // The product is taken in long so maxLength * headDim is not computed in int arithmetic.
        var cos = new double[(long)maxLength * headDim];
        var sin = new double[(long)maxLength * headDim];
        for (var position = 0; position < maxLength; position++)
        {
            for (var j = 0; j < halfDim; j++)
            {
                // p · theta^(-2j/HeadDim), computed as p / theta^(2j/HeadDim).
                var angle = position / Math.Pow(theta, 2.0 * j / headDim);
                var cosine = Math.Cos(angle);
                var sine = Math.Sin(angle);
                var row = position * headDim;
                cos[row + j] = cosine;
                // The angle is written into both halves so that dimension j and its partner j +
                // halfDim rotate by the same amount.
                cos[row + halfDim + j] = cosine;
                sin[row + j] = sine;
                sin[row + halfDim + j] = sine;
            }
        }

        return (Tensor.FromArray(cos, [maxLength, headDim], dtype, device),
            Tensor.FromArray(sin, [maxLength, headDim], dtype, device));
    }
}
