namespace Axiom.NN;

using Axiom.Core;

/// <summary>
/// Multi-head attention over rank-three <c>[N, T, EmbedDim]</c> streams: the shared attention kernel
/// that the encoder, the decoder, and (with grouped key/value heads) a transformer language model all
/// build on.
/// </summary>
/// <remarks>
/// <para>
/// The embedding is split into <c>numHeads</c> heads of <c>EmbedDim / numHeads</c> each; the query,
/// key, and value projections, the output projection, and the transpositions around the batched matrix
/// products make up the module, and the scaled dot product attention between then runs through
/// <see cref="Attention.ScaledDotProduct"/>. The projections are created in the element type passed to
/// the constructor.
/// </para>
/// <para>
/// <b>Grouped-query attention and the caches.</b> With <c>numKvHeads</c> below
/// <c>numHeads</c> (each key/value head shared by a contiguous group of query heads), the query
/// projection stays <c>EmbedDim → EmbedDim</c>, the key and value projections become
/// <c>EmbedDim → numKvHeads · HeadDim</c>, and the key/value head count is what the cache stores —
/// the point of grouping: <see cref="StepSelfAttention"/>, <see cref="EncodeMemory"/>, and
/// <see cref="StepSelfAttentionPaged"/> all cache the <em>unexpanded</em> key/value heads, in
/// proportion to <c>NumKvHeads</c>. The constructor validates the group ratio; inference paths expand
/// the cached key/value heads internally. Multi-head attention is the default
/// (<c>numKvHeads = numHeads</c>, every group a single query head).
/// </para>
/// <para>
/// <b>Incremental decoding.</b> A decoder emitting one token at a time need
/// not re-evaluate the whole prefix: <see cref="StepSelfAttention"/> carries a growing key/value cache
/// between calls, and <see cref="StepCrossAttention"/> reuses the key/value projection of a memory
/// that <see cref="EncodeMemory"/> computes once.
/// </para>
/// <para>
/// <b>Paged decode.</b> A serving runtime that runs many concurrent
/// sequences on one set of projection weights, whose lengths diverge, keeps the growing key/value
/// cache externally per sequence rather than as one tensor per call.
/// <see cref="StepSelfAttentionPaged"/> advances one position of one query stream across a batch of
/// such sequences — projections as one batched GEMM, the per-sequence cache updates in the cache.
/// </para>
/// <para>
/// <b>Memory masks.</b> The mask is a boolean keep-mask broadcastable against the
/// <c>[N, Heads, TQuery, TKey]</c> scores, <c>true</c> meaning "attend" (for example
/// a rank-three <c>[N, 1, TKey]</c> key-padding mask). Padded score
/// positions are then set to zero weight and every weight row renormalised — a true mask, not additive
/// score bias.
/// </para>
/// </remarks>
public sealed class MultiHeadAttention : Module
{
    private readonly int embedDim;

    private readonly int numHeads;

    private readonly int numKvHeads;

    private readonly int headDim;

    private readonly int groupSize;

    private readonly Linear queryProj;

    private readonly Linear keyProj;

    private readonly Linear valueProj;

    private readonly Linear outProj;

    private readonly IPositionalScheme? positional;

    /// <summary>
    /// Initialises a multi-head attention module for the given embedding size and head count.
    /// </summary>
    /// <param name="embedDim">The embedding size; it must be divisible by <paramref name="numHeads"/>.</param>
    /// <param name="numHeads">The number of attention heads (each <c>embedDim / numHeads</c> wide).</param>
    /// <param name="bias">When <c>true</c>, every projection carries a bias vector.</param>
    /// <param name="device">The device on which to allocate the projection weights; uses the current default device when unspecified.</param>
    /// <param name="positional">
    /// An optional positional scheme that rotates queries and keys and supplies a score bias.
    /// <c>null</c> adds none.
    /// </param>
    /// <param name="numKvHeads">
    /// The number of key/value heads, for grouped-query (or multi-query) attention — <c>null</c> sets it
    /// to <paramref name="numHeads"/>, the default multi-head attention; it must divide
    /// <paramref name="numHeads"/>, and each group of <c>numHeads / numKvHeads</c> query heads share one
    /// key/value head (the cache then stores proportionally fewer key/value bytes; the ratio is validated
    /// at construction).
    /// </param>
    public MultiHeadAttention(
        int embedDim,
        int numHeads,
        bool bias = true,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
        : this(embedDim, numHeads, Dtype.Default, bias, device, positional, numKvHeads)
    {
    }

    /// <summary>
    /// Initialises a module whose projection weights are created in an explicit element type.
    /// </summary>
    /// <param name="embedDim">The embedding size; it must be divisible by <paramref name="numHeads"/>.</param>
    /// <param name="numHeads">The number of attention heads (each <c>embedDim / numHeads</c> wide).</param>
    /// <param name="dtype">
    /// The element type of the stored weights. Pass <see cref="Dtype.Float16"/> to build a module whose
    /// every parameter lives in IEEE-754 binary16, halving its memory.
    /// </param>
    /// <param name="bias">When <c>true</c>, every projection carries a bias vector.</param>
    /// <param name="device">The device on which to allocate the projection weights; uses the current default device when unspecified.</param>
    /// <param name="positional">
    /// An optional positional scheme that rotates queries and keys and supplies a score bias.
    /// <c>null</c> adds none.
    /// </param>
    /// <param name="numKvHeads">
    /// The number of key/value heads, for grouped-query attention — see the complete constructor.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="embedDim"/> or <paramref name="numHeads"/> is not a positive count.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="numHeads"/> does not divide <paramref name="embedDim"/>.</exception>
    public MultiHeadAttention(
        int embedDim,
        int numHeads,
        Dtype dtype,
        bool bias = true,
        Device? device = null,
        IPositionalScheme? positional = null,
        int? numKvHeads = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(embedDim, nameof(embedDim));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numHeads, nameof(numHeads));
        int kvHeads = numKvHeads ?? numHeads;
        // The key/value head count is checked for being positive before it is used as a divisor
        // below.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(kvHeads, nameof(kvHeads));
        // Divisibility is checked before the integer division on HeadDim, so a truncated head
        // width never reaches the reshapes.
        if (embedDim % numHeads != 0)
        {
            throw new ArgumentException(
                $"MultiHeadAttention requires numHeads to divide embedDim, got embedDim {embedDim} and numHeads {numHeads}.",
                nameof(numHeads));
        }

        // The group size must be a whole number, because every group shares exactly one key/value
        // head.
        if (numHeads % kvHeads != 0)
        {
            throw new ArgumentException(
                $"MultiHeadAttention requires numKvHeads to divide numHeads, got numHeads {numHeads} and numKvHeads {kvHeads}.",
                nameof(numKvHeads));
        }

        this.embedDim = embedDim;
        this.numHeads = numHeads;
        this.numKvHeads = kvHeads;
        this.headDim = embedDim / numHeads;
        // For example, EmbedDim 512 with 8 heads and 2 key/value heads gives HeadDim 64, a group
        // size of 4 and kvDim 128.
        this.groupSize = numHeads / kvHeads;
        int kvDim = kvHeads * this.headDim;
        // Each field name becomes the registered child name, so renaming a projection field
        // changes its registered name.
        this.queryProj = RegisterModule(nameof(this.queryProj), new Linear(embedDim, embedDim, dtype, bias, device));
        this.keyProj = RegisterModule(nameof(this.keyProj), new Linear(embedDim, kvDim, dtype, bias, device));
        this.valueProj = RegisterModule(nameof(this.valueProj), new Linear(embedDim, kvDim, dtype, bias, device));
        this.outProj = RegisterModule(nameof(this.outProj), new Linear(embedDim, embedDim, dtype, bias, device));
        this.positional = positional;
    }

    /// <summary>
    /// Gets the embedding size, the trailing dimension of every input stream.
    /// </summary>
    public int EmbedDim
        => this.embedDim;

    /// <summary>
    /// Gets the number of attention heads.
    /// </summary>
    public int NumHeads
        => this.numHeads;

    /// <summary>
    /// Gets the number of key/value heads — <see cref="NumHeads"/>
    /// for ordinary multi-head attention, proportionally fewer under grouped-query attention.
    /// </summary>
    public int NumKvHeads
        => this.numKvHeads;

    /// <summary>
    /// Gets the per-head width, <see cref="EmbedDim"/> divided by <see cref="NumHeads"/>.
    /// </summary>
    public int HeadDim
        => this.headDim;

    /// <summary>
    /// Self-attention shorthand: the same stream serves as query, key, and value.
    /// </summary>
    /// <param name="input">The input stream, rank three and <c>[N, T, EmbedDim]</c>.</param>
    /// <returns>The attended stream, the same shape as the input.</returns>
    public override Tensor Forward(Tensor input)
    {
        // Self-attention here is unmasked. Use the four-argument overload to pass a mask.
        return this.Forward(input, input, input, null);
    }

    /// <summary>
    /// Full multi-head attention over explicit query, key, and value streams.
    /// </summary>
    /// <param name="query">The query stream, rank three and <c>[N, TQuery, EmbedDim]</c>.</param>
    /// <param name="key">The key stream, rank three and <c>[N, TKey, EmbedDim]</c>.</param>
    /// <param name="value">The value stream aligned to <paramref name="key"/>, rank three and <c>[N, TKey, EmbedDim]</c>.</param>
    /// <param name="mask">
    /// The optional boolean keep-mask broadcastable against <c>[N, Heads, TQuery, TKey]</c>; padded
    /// key positions carry zero weight and every weight row is renormalised. <c>null</c> for
    /// unmasked attention.
    /// </param>
    /// <returns>The attended stream, the same shape as the query.</returns>
    /// <exception cref="ArgumentException">Thrown when any stream is not rank three with a trailing dimension of <see cref="EmbedDim"/>.</exception>
    public Tensor Forward(Tensor query, Tensor key, Tensor value, Tensor? mask = null)
    {
        Tensor queryHeads = SplitHeads(this.queryProj.Forward(this.EnsureStream(query, nameof(query))), this.numHeads);
        Tensor keyHeads = SplitHeads(this.keyProj.Forward(this.EnsureStream(key, nameof(key))), this.numKvHeads);
        Tensor valueHeads =
            SplitHeads(this.valueProj.Forward(this.EnsureStream(value, nameof(value))), this.numKvHeads);

        if (this.positional is not null)
        {
            (queryHeads, keyHeads) = this.positional.RotateQueryKey(queryHeads, keyHeads, 0, 0);
            // A caller's boolean mask turns additive here once a positional bias exists; without a
            // positional scheme, it reaches the attention kernel unchanged.
            mask = Combine(
                mask,
                this.positional.ScoreBias(
                    queryHeads.Shape[^2],
                    keyHeads.Shape[^2],
                    0,
                    queryHeads.Dtype,
                    queryHeads.Device));
        }

        // Heads are expanded only here, after rotation, so the positional scheme rotates
        // NumKvHeads key heads rather than NumHeads.
        Tensor attended = Attention.ScaledDotProduct(
            queryHeads,
            this.ExpandKvHeads(keyHeads),
            this.ExpandKvHeads(valueHeads),
            mask);
        return this.outProj.Forward(MergeHeads(attended));
    }

    /// <summary>
    /// Advances masked causal self-attention by one position, reusing and growing a key/value cache.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="query"/> carries the single position being processed; its key and value
    /// projections are appended to the cache (created when <paramref name="cache"/> is <c>null</c>)
    /// and the query attends over the whole cached prefix <em>unmasked</em> — so pass only the new
    /// position, never the prefix it has already seen.
    /// </para>
    /// <para>
    /// The query attends over the <em>full</em> prefix memory, so a bounded-context mask is not
    /// expressible this way.
    /// </para>
    /// </remarks>
    /// <param name="query">The incoming position, rank three and <c>[N, 1, EmbedDim]</c>.</param>
    /// <param name="cache">The key/value cache from earlier steps; <c>null</c> begins a new recurrence.</param>
    /// <returns>The attended position and the grown cache for the next step.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="query"/> is not rank three with a trailing dimension of <see cref="EmbedDim"/>.</exception>
    public (Tensor Output, AttentionCache Cache) StepSelfAttention(Tensor query, AttentionCache? cache)
    {
        // Every new position occupies the same rotation index — the prefix length seen so far — whether
        // alone (this path) or per sequence (StepSelfAttentionPaged).
        Tensor queryHeads = SplitHeads(this.queryProj.Forward(this.EnsureStream(query, nameof(query))), this.numHeads);
        // The key and value are projected from the same query tensor that was validated above,
        // since this path is self-attention over one new position.
        Tensor newKey = SplitHeads(this.keyProj.Forward(query), this.numKvHeads);
        Tensor newValue = SplitHeads(this.valueProj.Forward(query), this.numKvHeads);
        // The offset is read before the new position is concatenated, so it equals the prefix
        // length and the new token is rotated to that index. For example, a cache holding 5
        // positions rotates the new query and key at index 5, and the grown cache then holds 6.
        int offset = cache is { } c ? (int)c.Key.Shape[^2] : 0;
        if (this.positional is not null)
        {
            (queryHeads, newKey) = this.positional.RotateQueryKey(queryHeads, newKey, offset, offset);
        }

        Tensor key;
        Tensor value;
        // Concatenation runs along axis 2, the time axis of [N, KvHeads, T, HeadDim]. The cache
        // grows with the unexpanded key/value heads; expansion happens only when scoring.
        if (cache is { } existing)
        {
            key = Tensor.Cat([existing.Key, newKey], 2);
            value = Tensor.Cat([existing.Value, newValue], 2);
        }
        else
        {
            key = newKey;
            value = newValue;
        }

        // The bias covers one query row against the whole cached prefix, starting at the offset,
        // so it lines up with the rotation index above.
        Tensor? scoreBias = this.positional?.ScoreBias(
            queryHeads.Shape[^2],
            key.Shape[^2],
            offset,
            queryHeads.Dtype,
            queryHeads.Device);
        Tensor attended = Attention.ScaledDotProduct(
            queryHeads,
            this.ExpandKvHeads(key),
            this.ExpandKvHeads(value),
            scoreBias);
        // The returned cache holds the unexpanded heads. The caller passes it back as the next
        // step's cache.
        return (this.outProj.Forward(MergeHeads(attended)), new AttentionCache(key, value));
    }

    /// <summary>
    /// Advances masked causal self-attention by one position for a <em>batch</em> of sequences whose
    /// key/value history lives in external memory — a <see cref="PagedKvCache"/> — each under its own
    /// sequence id.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="query"/> carries one position per sequence (<c>[N, 1, EmbedDim]</c>) and
    /// <paramref name="sequenceIds"/> names the cache entry each row belongs to; the sequences need not
    /// share a length — <see cref="PagedKvCache.Gather"/> returns the gathered keys and values together
    /// with a mask over their padding — so the projections run as one batched GEMM. The caller owns the
    /// id lifecycle: admit a sequence before its first step and <see cref="PagedKvCache.Retire"/> it
    /// when its sequence ends.
    /// </para>
    /// <para>
    /// <paramref name="offset"/> is the position every row is rotated to, exactly as in
    /// <see cref="StepSelfAttention"/>: valid when every named sequence holds exactly
    /// <paramref name="offset"/> positions (so each new token sits at that index, and <c>offset</c> is
    /// that length) — the batched-serving shape of "advance N sequences one token each, then sample".
    /// </para>
    /// </remarks>
    /// <param name="query">The incoming positions, rank three and <c>[N, 1, EmbedDim]</c>, one per sequence.</param>
    /// <param name="cache">The external key/value cache shared by every sequence.</param>
    /// <param name="sequenceIds">The cache ids of the sequences, one per query row, non-negative and distinct.</param>
    /// <param name="offset">The position every row is rotated to — the per-sequence length when all are equal, as in serving.</param>
    /// <returns>The attended positions, <c>[N, 1, EmbedDim]</c> — the grown cache is <paramref name="cache"/> itself, now one position longer per named sequence.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="query"/> is not <c>[N, 1, EmbedDim]</c>, when
    /// <paramref name="sequenceIds"/> does not pair exactly with its rows, or on the cache's own id
    /// contract (see <see cref="PagedKvCache.Append"/>).
    /// </exception>
    public Tensor StepSelfAttentionPaged(
        Tensor query,
        PagedKvCache cache,
        IReadOnlyList<int> sequenceIds,
        int offset)
    {
        // The arguments are checked before any projection runs or any cache state changes.
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(sequenceIds);
        Tensor stream = this.EnsureStream(query, nameof(query));
        // Only one position per row is accepted, because every row is rotated to the same single
        // offset.
        if (stream.Shape[1] != 1)
        {
            throw new ArgumentException(
                $"StepSelfAttentionPaged advances one position at a time, got a query of length {stream.Shape[1]}.",
                nameof(query));
        }

        // Rows pair with sequence ids by position, so their counts must match before anything is
        // appended to the cache.
        if (stream.Shape[0] != sequenceIds.Count)
        {
            throw new ArgumentException(
                $"StepSelfAttentionPaged expects one query row per sequence, got {stream.Shape[0]} rows for {sequenceIds.Count} sequences.",
                nameof(query));
        }

        Tensor queryHeads = SplitHeads(this.queryProj.Forward(stream), this.numHeads);
        Tensor newKey = SplitHeads(this.keyProj.Forward(stream), this.numKvHeads);
        Tensor newValue = SplitHeads(this.valueProj.Forward(stream), this.numKvHeads);
        // Keys are rotated before they are appended. The cache therefore stores keys already
        // rotated to their own positions, and later steps never rotate them again.
        if (this.positional is not null)
        {
            (queryHeads, newKey) = this.positional.RotateQueryKey(queryHeads, newKey, offset, offset);
        }

        // Append must come before Gather so the gathered history includes the current position and
        // each query can attend to its own key.
        cache.Append(sequenceIds, newKey, newValue);
        (Tensor key, Tensor value, Tensor? mask) = cache.Gather(sequenceIds, queryHeads.Dtype);
        // The key length here is the gathered length, which includes any padding that the Gather
        // mask removes, not necessarily offset + 1.
        Tensor? scoreBias = this.positional?.ScoreBias(
            queryHeads.Shape[^2],
            key.Shape[^2],
            offset,
            queryHeads.Dtype,
            queryHeads.Device);
        // Combine merges the cache's boolean padding mask with the positional bias. A boolean mask
        // is made additive first, so padding scores become -∞ before the bias is added.
        Tensor attended = Attention.ScaledDotProduct(
            queryHeads,
            this.ExpandKvHeads(key),
            this.ExpandKvHeads(value),
            Combine(mask, scoreBias));
        return this.outProj.Forward(MergeHeads(attended));
    }

    /// <summary>
    /// Encodes a memory stream's key and value projections once, for reuse across decoding steps.
    /// </summary>
    /// <param name="memory">The memory stream, rank three and <c>[N, TMemory, EmbedDim]</c>.</param>
    /// <returns>The cached key and value heads, each <c>[N, KvHeads, TMemory, HeadDim]</c>.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="memory"/> is not rank three with a trailing dimension of <see cref="EmbedDim"/>.</exception>
    public AttentionCache EncodeMemory(Tensor memory)
    {
        // Memory keys are cached without positional rotation, and the step that reads them applies
        // none either.
        Tensor memoryStream = this.EnsureStream(memory, nameof(memory));
        return new AttentionCache(
            SplitHeads(this.keyProj.Forward(memoryStream), this.numKvHeads),
            SplitHeads(this.valueProj.Forward(memoryStream), this.numKvHeads));
    }

    /// <summary>
    /// Advances cross-attention by one decoding position, reusing a pre-encoded memory.
    /// </summary>
    /// <remarks>
    /// <paramref name="query"/> carries the position being processed, and the attention is unmasked over
    /// the whole memory encoded by <see cref="EncodeMemory"/>.
    /// </remarks>
    /// <param name="query">The incoming position, rank three and <c>[N, 1, EmbedDim]</c>.</param>
    /// <param name="cache">The memory cache from <see cref="EncodeMemory"/>.</param>
    /// <returns>The attended position with the same shape as <paramref name="query"/>.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="query"/> is not rank three with a trailing dimension of <see cref="EmbedDim"/>.</exception>
    public Tensor StepCrossAttention(Tensor query, AttentionCache cache)
    {
        Tensor queryHeads = SplitHeads(this.queryProj.Forward(this.EnsureStream(query, nameof(query))), this.numHeads);
        // Cross-attention passes no mask, so every memory position is attended.
        Tensor attended = Attention.ScaledDotProduct(
            queryHeads,
            this.ExpandKvHeads(cache.Key),
            this.ExpandKvHeads(cache.Value),
            null);
        return this.outProj.Forward(MergeHeads(attended));
    }

    /// <summary>
    /// Infers the output shape, which attention preserves on its rank-three streams.
    /// </summary>
    /// <param name="inputShape">The rank-three <c>[N, T, EmbedDim]</c> input shape.</param>
    /// <returns>The same shape.</returns>
    public override Shape OutputShape(Shape inputShape)
    {
        // These checks mirror EnsureStream, so shape inference rejects what Forward would reject.
        if (inputShape.Rank != 3)
        {
            throw new ArgumentException(
                $"MultiHeadAttention requires a rank-three [N, T, EmbedDim] shape, got rank {inputShape.Rank}.",
                nameof(inputShape));
        }

        if (inputShape[inputShape.Count - 1] != this.embedDim)
        {
            throw new ArgumentException(
                $"MultiHeadAttention expects a trailing dimension of {this.embedDim}, got {inputShape[inputShape.Count - 1]}.",
                nameof(inputShape));
        }

        return inputShape;
    }

    private Tensor EnsureStream(Tensor stream, string name)
    {
        // The argument name is passed so that the exception names the stream that failed.
        ArgumentNullException.ThrowIfNull(stream, name);
        if (stream.Rank != 3)
        {
            throw new ArgumentException(
                $"MultiHeadAttention requires a rank-three [N, T, EmbedDim] {name}, got rank {stream.Rank}.",
                name);
        }

        if (stream.Shape[^1] != this.embedDim)
        {
            throw new ArgumentException(
                $"MultiHeadAttention expects a trailing dimension of {this.embedDim}, got {stream.Shape[^1]}.",
                name);
        }

        return stream;
    }

    private Tensor SplitHeads(Tensor projected, int heads)
    {
        // This reshapes [N, T, heads·HeadDim] to [N, T, heads, HeadDim] and moves heads ahead of
        // time. The trailing size must equal heads·HeadDim: that is EmbedDim for queries and
        // NumKvHeads·HeadDim for keys and values.
        return projected.Reshape([projected.Shape[0], projected.Shape[1], heads, this.headDim]).Transpose(1, 2);
    }

    private Tensor MergeHeads(Tensor attended)
    {
        // This reverses SplitHeads. It requires NumHeads heads, so key/value heads must already be
        // expanded, because only NumHeads·HeadDim equals EmbedDim.
        return attended.Transpose(1, 2).Reshape([attended.Shape[0], attended.Shape[2], this.embedDim]);
    }

    /// <summary>
    /// Broadcasts the key/value heads out to one per query head when grouped-query attention is
    /// in force — an index select along the head axis, so every query head of a group reads
    /// the same key/value head while the cache keeps the unexpanded heads. Identity (the same
    /// tensor) when <c>numKvHeads == numHeads</c>.
    /// </summary>
    private Tensor ExpandKvHeads(Tensor kv)
    {
        // Without grouping, the same tensor is returned and no index select runs.
        if (this.groupSize == 1)
        {
            return kv;
        }

        // Each query head maps to its key/value head by integer division, which gives contiguous
        // groups. For example, 8 heads with 2 key/value heads give a group size of 4 and the index
        // [0,0,0,0,1,1,1,1].
        long[] index = new long[this.numHeads];
        for (int head = 0; head < this.numHeads; head++)
        {
            index[head] = head / this.groupSize;
        }

        // The selection is along axis 1, the head axis. The index tensor is created on the
        // key/value device so the select does not cross devices.
        return kv.IndexSelect(1, Tensor.FromArray(index, [this.numHeads], kv.Device));
    }

    /// <summary>
    /// Adds a positional score bias onto a mask, a boolean keep-mask first made additive (log of
    /// 1 is 0, log of 0 is -∞); when either one is absent, the other passes through unchanged.
    /// </summary>
    private static Tensor? Combine(Tensor? mask, Tensor? bias)
    {
        // A boolean keep-mask becomes additive by casting to the bias dtype and taking the log:
        // true gives 1 and then 0, false gives 0 and then -∞. A non-boolean mask is added as it
        // stands. When only one input is present, it is returned unchanged, so a lone boolean mask
        // stays boolean.
        return mask is null ? bias : bias is null ? mask
            : mask.Dtype == Dtype.Bool ? mask.Cast(bias.Dtype).Log().Add(bias) : mask.Add(bias);
    }
}
