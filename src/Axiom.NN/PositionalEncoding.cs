namespace Axiom.NN
{
    using Axiom.Core;

    /// <summary>
    /// Adds the fixed sine/cosine positional encoding of Vaswani et al. to its input.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Sequence-mixing layers such as attention are permutation-invariant over positions: without
    /// position information, they compute the same function of a token multiset in any order. This
    /// module is their position input.
    /// </para>
    /// <para>
    /// Position <c>p</c> receives the dimension-major interleaved encoding: even dimension
    /// <c>2i</c> holds <c>sin(p / 10000^(2i / EmbedDim))</c> and odd dimension <c>2i + 1</c> holds
    /// the matching cosine, so every position embeds to a bounded, distinct vector. Because the
    /// encoding is a fixed function of the position, it gives any later layer access to the
    /// input's ordering.
    /// </para>
    /// <para>
    /// Input is rank-three <c>[N, T, EmbedDim]</c> and the result has the same shape; the payload
    /// width must equal <see cref="EmbedDim"/> and the sequence length cannot exceed
    /// <see cref="MaxLength"/>.
    /// </para>
    /// <para>
    /// The encoding table is built once at construction and held as a buffer, so it is
    /// covered by <see cref="Module.CaptureState"/> without ever being updated by an optimizer.
    /// Deriving it from constants rather than learning it is what makes the output a pure
    /// function of the input and state tree rather than of random draws made at build time.
    /// </para>
    /// </remarks>
    public sealed class PositionalEncoding : Module, IPositionalScheme
    {
        private readonly int embedDim;
        private readonly int maxLength;
        private readonly Tensor encoding;
        private readonly Dropout dropout;

        /// <summary>
        /// Initializes a new instance of the <see cref="PositionalEncoding"/> class.
        /// </summary>
        /// <param name="embedDim">The width being encoded, which every input's trailing dimension must equal.</param>
        /// <param name="maxLength">The longest sequence the table covers; positions at or beyond it are rejected rather than wrapped.</param>
        /// <param name="dropout">The drop probability applied to the encoded sum.</param>
        /// <param name="device">An optional device for the encoding table.</param>
        public PositionalEncoding(int embedDim, int maxLength = 5000, double dropout = 0, Device? device = null)
        : this(embedDim, maxLength, dropout, Dtype.Default, device)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PositionalEncoding"/> class with an explicit element type.
        /// </summary>
        /// <param name="embedDim">The width being encoded, which every input's trailing dimension must equal.</param>
        /// <param name="maxLength">The longest sequence the table covers; positions at or beyond it are rejected rather than wrapped.</param>
        /// <param name="dropout">The drop probability applied to the encoded sum.</param>
        /// <param name="dtype">The element type of the encoding table.</param>
        /// <param name="device">An optional device for the encoding table.</param>
        public PositionalEncoding(int embedDim, int maxLength, double dropout, Dtype dtype, Device? device = null)
        {
            // Both sizes must be positive; zero would leave an empty table that no input could
            // use.
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embedDim);
            System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);

            this.embedDim = embedDim;
            this.maxLength = maxLength;
            // The whole table for every position up to maxLength is built here once, so it holds
            // maxLength * embedDim elements however short the inputs are.
            this.encoding = this.RegisterBuffer("encoding", BuildTable(embedDim, maxLength, dtype, device));
            this.dropout = this.RegisterModule(nameof(this.dropout), new Dropout(dropout));
        }

        /// <summary>
        /// Gets the width being encoded, which every input's trailing dimension must equal.
        /// </summary>
        public int EmbedDim => this.embedDim;

        /// <summary>
        /// Gets the longest sequence the table covers; positions at or beyond it are rejected rather than wrapped.
        /// </summary>
        public int MaxLength => this.maxLength;

        /// <inheritdoc/>
        public override Tensor Forward(Tensor input) => this.Forward(input, offset: 0);

        /// <summary>
        /// Encodes the embedding together with the absolute position in the sequence where it
        /// begins, so a continuation segment is encoded as the rows of a longer fixed sequence
        /// rather than restarting from position zero.
        /// </summary>
        /// <param name="input">The rank-three <c>[N, T, EmbedDim]</c> embedding.</param>
        /// <param name="offset">The absolute position of the segment's first row; the segment must end by <see cref="MaxLength"/>.</param>
        public Tensor Forward(Tensor input, int offset)
        {
            System.ArgumentNullException.ThrowIfNull(input);
            // Offset zero is the plain Forward; a negative offset would select rows before the
            // table start.
            System.ArgumentOutOfRangeException.ThrowIfNegative(offset);

            System.Collections.Generic.IReadOnlyList<long> shape = input.Shape;
            this.EnsureShape(shape);
            // EnsureShape bounds the length alone, and this bounds where the segment ends. For
            // example, with maxLength 5000, offset 4990 and length 20 end at 5010 and are
            // rejected. The sum is computed as a long because shape[1] is long.
            if (offset + shape[1] > this.maxLength)
            {
                throw new System.ArgumentException($"{nameof(PositionalEncoding)} covers at most {this.maxLength} positions, got a length of {shape[1]} at offset {offset}.", nameof(offset));
            }

            // Narrow takes table rows offset through offset + T - 1, so a continuation segment
            // gets the same encodings it would have inside the longer sequence. Dropout acts on
            // the encoded sum, not on the bare embedding.
            return this.dropout.Forward(input.Add(this.encoding.Narrow(0, offset, shape[1])));
        }

        /// <inheritdoc/>
        public Tensor EncodeInput(Tensor embedding, int offset) => this.Forward(embedding, offset);

        /// <inheritdoc/>
        public (Tensor Query, Tensor Key) RotateQueryKey(Tensor query, Tensor key, int queryOffset, int keyOffset)
            => (query, key);

        /// <inheritdoc/>
        public Tensor? ScoreBias(long queryLength, long keyLength, int queryOffset, Dtype dtype, Device? device) => null;

        /// <inheritdoc/>
        public override Shape OutputShape(Shape inputShape)
        {
            this.EnsureShape(inputShape);
            return inputShape;
        }

        /// <summary>
        /// OutputShape uses the same checks, so shape errors surface before any tensor is computed.
        /// The length check here ignores the offset.
        /// </summary>
        private void EnsureShape(System.Collections.Generic.IReadOnlyList<long> dims)
        {
            if (dims.Count != 3)
            {
                throw new System.ArgumentException($"{nameof(PositionalEncoding)} requires a rank-three [N, T, EmbedDim] shape, got rank {dims.Count}.", nameof(dims));
            }

            if (dims[2] != this.embedDim)
            {
                throw new System.ArgumentException($"{nameof(PositionalEncoding)} expects a trailing dimension of {this.embedDim}, got {dims[2]}.", nameof(dims));
            }

            if (dims[1] > this.maxLength)
            {
                throw new System.ArgumentException($"{nameof(PositionalEncoding)} covers at most {this.maxLength} positions, got a length of {dims[1]}.", nameof(dims));
            }
        }

        private static Tensor BuildTable(int embedDim, int maxLength, Dtype dtype, Device? device)
        {
            // The cast to long keeps the element count from overflowing int arithmetic. For
            // example, 5000 * 512 gives 2,560,000 elements.
            var values = new double[(long)maxLength * embedDim];
            for (int position = 0; position < maxLength; position++)
            {
                // 10000^(2i / EmbedDim), with the pair index i = dim / 2 shared by both members.
                for (int dim = 0; dim < embedDim; dim++)
                {
                    // The integer division dim / 2 gives dims 2i and 2i + 1 the same frequency.
                    // For example, with embedDim 4 and dim 3, the exponent is 2 * 1 / 4 = 0.5, the
                    // divisor is 100, and the angle is position / 100.
                    double angle = position / System.Math.Pow(10000d, 2d * (dim / 2) / embedDim);
                    // The values are stored row-major, one row per position, which matches the
                    // [maxLength, embedDim] shape passed to FromArray.
                    values[(position * embedDim) + dim] = dim % 2 == 0 ? System.Math.Sin(angle) : System.Math.Cos(angle);
                }
            }

            return Tensor.FromArray(values, [maxLength, embedDim], dtype, device);
        }
    }
}
