/*
 * Checks the attention stack against itself: masked and grouped multi-head attention, step-by-step
 * decoding against full forward passes, the fused streaming kernel, positional schemes, the paged
 * key/value cache, and checkpointed gradients. Each test opens a RandomStateScope before drawing,
 * so RandomState.Default, and with it the weights, inputs and dropout masks, replays the same
 * values on every run. Close compares shapes and then elements under a tolerance that grows with
 * the expected value.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class AttentionModelTests
{
    /// <summary>
    /// All eight ids are below 10, the smallest vocabulary size passed to the models here.
    /// </summary>
    private static readonly long[] Tokens = [3, 1, 4, 1, 5, 9, 2, 6];

    /// <summary>
    /// Each call advances the scope's stream, so adding or reordering calls changes every later
    /// tensor in the test.
    /// </summary>
    private static Tensor Random(params long[] shape)
    {
        var values = new double[shape.Aggregate(1L, (a, b) => a * b)];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = RandomState.Default.NextUniform(-1, 1);
        }

        return Tensor.FromArray(values, shape, Dtype.Float32);
    }

    /// <summary>
    /// Takes the first rows·length tokens in row-major order; rows·length must not exceed 8, the
    /// length of Tokens.
    /// </summary>
    private static Tensor Ids(int rows, int length) => Tensor.FromArray(Tokens[..(rows * length)], [rows, length], Dtype.Int64);

    /// <summary>
    /// The bound is tolerance·(1+|e|): with e = 100 and the default 1e-5, a may differ by up to
    /// 1.01e-3, and near zero the bound stays at 1e-5.
    /// </summary>
    private static void Close(Tensor expected, Tensor actual, double tolerance = 1e-5)
    {
        Assert.Equal(expected.Shape.ToArray(), actual.Shape.ToArray());
        foreach (var (e, a) in expected.ToArray().Zip(actual.ToArray()))
        {
            Assert.True(Math.Abs(e - a) <= tolerance * (1 + Math.Abs(e)), $"expected {e}, got {a}");
        }
    }

    private static double Dot(Tensor a, Tensor b) => a.Mul(b).Sum().ToScalar<double>();

    [Fact]
    public void MultiHeadAttentionKeepsShapeMasksKeysAndGroupsHeads()
    {
        using var _ = new RandomStateScope(1);
        var attention = new MultiHeadAttention(8, 2);
        Tensor x = Random(2, 3, 8);
        Assert.Equal([2, 3, 8], attention.Forward(x).Shape.ToArray());

        // Key 2 is masked out: replacing its key and value leaves the output unchanged.
        Tensor mask = Tensor.FromArray(new[] { true, true, false, true }, [1, 1, 1, 4], Dtype.Bool);
        Tensor memory = Random(2, 4, 8);
        // Rebuilds memory with row 2 swapped for a fresh random row, keeping rows 0–1 and 3.
        Tensor changed = Tensor.Cat([memory.Narrow(1, 0, 2), Random(2, 1, 8), memory.Narrow(1, 3, 1)], 1);
        Close(attention.Forward(x, memory, memory, mask), attention.Forward(x, changed, changed, mask));
        var biased = new MultiHeadAttention(8, 2, positional: new ZeroBias());
        Close(biased.Forward(x, memory, memory, mask), biased.Forward(x, changed, changed, mask));

        // One key/value head shared by both query heads still gives the input shape; 576 expects 8
        // features split over 3 heads to be rejected.
        Assert.Equal([2, 3, 8], new MultiHeadAttention(8, 2, numKvHeads: 1).Forward(x).Shape.ToArray());
        Assert.Throws<ArgumentException>(() => new MultiHeadAttention(8, 3));
    }

    [Fact]
    public void StepAttentionReproducesForward()
    {
        using var _ = new RandomStateScope(2);
        Tensor x = Random(2, 4, 8), memory = Random(2, 3, 8);
        foreach (IPositionalScheme? positional in new IPositionalScheme?[] { null, new RotaryPositionalScheme(4) })
        {
            var attention = new MultiHeadAttention(8, 2, positional: positional, numKvHeads: 1);
            // Row t of the causal forward sees keys 0…t, exactly what a step at t sees through the
            // cache built from earlier steps.
            Tensor full = attention.Forward(x, x, x, Attention.CausalMask(4, Dtype.Float32));
            Tensor cross = attention.Forward(x, memory, memory);
            AttentionCache? cache = null;
            // The memory is encoded once and reused by every cross-attention step.
            AttentionCache encoded = attention.EncodeMemory(memory);
            for (int t = 0; t < 4; t++)
            {
                (Tensor output, AttentionCache next) = attention.StepSelfAttention(x.Narrow(1, t, 1), cache);
                Close(full.Narrow(1, t, 1), output);
                cache = next;
                if (positional is null) // cross-attention carries no positions (the decoder builds it without a scheme)
                {
                    Close(cross.Narrow(1, t, 1), attention.StepCrossAttention(x.Narrow(1, t, 1), encoded));
                }
            }
        }
    }

    [Fact]
    public void FusedAttentionScopeMatchesPlainAttention()
    {
        using var _ = new RandomStateScope(3);
        var attention = new MultiHeadAttention(8, 2);
        // 40 keys span two blocks of the fused pass (32 and 8), so the running maximum and sum
        // must be rescaled once.
        Tensor x = Random(1, 40, 8), mask = Attention.CausalMask(40, Dtype.Float32);
        Tensor plain = attention.Forward(x, x, x, mask);
        using (new FusedAttentionScope())
        {
            Close(plain, attention.Forward(x, x, x, mask));
        }
    }

    [Fact]
    public void PositionalSchemesEncodePositions()
    {
        // Positions 3 and 4 of a width-4 table: sin/cos of p and of p / 100.
        Tensor encoded = new PositionalEncoding(4, maxLength: 6).Forward(Tensor.Zeros([1, 2, 4]), offset: 3);
        double[] expected = [.. new[] { 3d, 4d }.SelectMany(p => new[] { Math.Sin(p), Math.Cos(p), Math.Sin(p / 100), Math.Cos(p / 100) })];
        Close(Tensor.FromArray(expected, [1, 2, 4]), encoded);
        // Offset 3 plus 4 positions reaches position 6, past the table of maxLength 6.
        Assert.Throws<ArgumentException>(() => new PositionalEncoding(4, maxLength: 6).Forward(Tensor.Zeros([1, 4, 4]), offset: 3));

        using var _ = new RandomStateScope(4);
        var rotary = new RotaryPositionalScheme(4);
        Tensor q = Random(1, 1, 1, 4), k = Random(1, 1, 1, 4);
        (Tensor q5, Tensor k2) = rotary.RotateQueryKey(q, k, 5, 2);
        (Tensor q3, Tensor k0) = rotary.RotateQueryKey(q, k, 3, 0);
        // Rotation keeps the norm of q.
        Assert.Equal(Dot(q, q), Dot(q5, q5), 5);
        // Both pairs have offset difference 3 (5−2 and 3−0), so their scores must agree.
        Assert.Equal(Dot(q5, k2), Dot(q3, k0), 5);
        // A difference of 3 must change the score relative to the unrotated pair.
        Assert.NotEqual(Dot(q, k), Dot(q3, k0), 3);
    }

    [Fact]
    public void TransformerDecodesStepByStepLikeForward()
    {
        using var _ = new RandomStateScope(5);
        // With dropout 0 the forward pass has no random draws, so steps can match it exactly.
        var model = new Transformer(10, 12, 8, 2, 1, 1, 16, dropout: 0);
        model.Build(new Shape(2, 3));
        Tensor source = Ids(2, 3), target = Ids(2, 3);
        Tensor logits = model.Forward(source, target);
        Assert.Equal([2, 3, 12], logits.Shape.ToArray());

        // Steps 0 and 1 use the running state; step 2 is taken below on reordered beams.
        TransformerDecodeState state = model.StartDecode(source);
        for (int t = 0; t < 2; t++)
        {
            (Tensor step, state) = model.DecodeStep(target.Select(1, t), state);
            Close(logits.Select(1, t), step);
        }

        // Swapping the beams swaps the rows of the last step's logits.
        Tensor swap = Tensor.FromArray(new long[] { 1, 0 }, [2], Dtype.Int64);
        // Both the token rows and the cached state are permuted by the same indices, so the output
        // rows must be the swapped rows of the full logits.
        Tensor last = model.DecodeStep(target.Select(1, 2).IndexSelect(0, swap), state.Reorder(swap)).Output;
        Close(logits.Select(1, 2).IndexSelect(0, swap), last);
    }

    [Fact]
    public void CausalLanguageModelDecodesStepByStepAndPaged()
    {
        using var _ = new RandomStateScope(6);
        var model = new CausalLanguageModel(10, 8, 2, 2, 16, dropout: 0, numKvHeads: 1);
        model.Build(new Shape(2, 4));
        Tensor ids = Ids(2, 4);
        Tensor logits = model.Forward(ids);
        Assert.Equal([2, 4, 10], logits.Shape.ToArray());

        // The sequence ids come from caches[0]; caches[1] admits twice in the same order so the
        // same ids are valid there too.
        PagedKvCache[] caches = [.. Enumerable.Range(0, 2).Select(_ => new PagedKvCache(1, 4, 2, 8, Dtype.Float32))];
        int[] sequences = [caches[0].Admit(), caches[0].Admit()];
        caches[1].Admit();
        caches[1].Admit();
        CausalDecodeState state = model.StartDecode();
        for (int t = 0; t < 4; t++)
        {
            (Tensor step, state) = model.DecodeStep(ids.Select(1, t), state);
            Close(logits.Select(1, t), step);
            // The paged step at position t must equal the dense step just checked against the
            // forward logits.
            Close(step, model.DecodeStepPaged(ids.Select(1, t), caches, sequences, t));
        }
    }

    [Fact]
    public void PagedKvCacheGathersPadsAndRecyclesBlocks()
    {
        // Blocks hold 2 rows and the cache has 3 blocks in all.
        using var cache = new PagedKvCache(1, 2, blockSize: 2, blockCapacity: 3, Dtype.Float32);
        int a = cache.Admit(), b = cache.Admit();
        Tensor Slice(int length, double start) => Tensor.FromArray(Enumerable.Range(0, 2 * length).Select(i => start + i).ToArray(), [1, 1, length, 2], Dtype.Float32);
        // Sequence a takes 3 rows (2 blocks), b takes 2 rows (1 block), filling all 3 blocks.
        cache.Append([a], Slice(3, 0), Slice(3, 10));
        cache.Append([b], Slice(2, 20), Slice(2, 30));
        Assert.Equal(3, cache.LengthOf(a));

        (Tensor key, Tensor value, Tensor? mask) = cache.Gather([a, b], Dtype.Float32);
        // Gather pads to the longest sequence, 3 rows of width 2: b's missing third row reads as
        // zeros.
        Assert.Equal([0, 1, 2, 3, 4, 5, 20, 21, 22, 23, 0, 0], key.ToArray());
        Assert.Equal([10, 11, 12, 13, 14, 15, 30, 31, 32, 33, 0, 0], value.ToArray());
        // The mask is 0 for present rows and −∞ for b's padded row, one entry per sequence and
        // position.
        Assert.Equal([0, 0, 0, 0, 0, double.NegativeInfinity], mask!.ToArray());
        // A single sequence needs no padding, so no mask is returned.
        Assert.Null(cache.Gather([a], Dtype.Float32).mask);

        // All three blocks are held; retiring a returns its two.
        Assert.Throws<InvalidOperationException>(() => cache.Append([b], Slice(1, 0), Slice(1, 0)));

        // a still has room, b does not: the failed append leaves a unchanged.
        Tensor both = Tensor.Cat([Slice(1, 0), Slice(1, 0)], 0);
        Assert.Throws<InvalidOperationException>(() => cache.Append([a, b], both, both));
        Assert.Equal(3, cache.LengthOf(a));
        cache.Retire(a);
        // Retiring a freed 2 blocks; b's block is full, so 3 new rows take both, giving length 5.
        cache.Append([b], Slice(3, 0), Slice(3, 0));
        Assert.Equal(5, cache.LengthOf(b));
        // A retired id is rejected by both LengthOf and Retire.
        Assert.Throws<ArgumentException>(() => cache.LengthOf(a));
        Assert.Throws<ArgumentException>(() => cache.Retire(a));
    }

    [Fact]
    public void CheckpointedForwardMatchesPlainGradientsAndReplaysDropout()
    {
        (double[] Logits, double[] Grads, CausalLanguageModel Model) Run(double dropout, bool checkpointed)
        {
            CausalLanguageModel model;
            using (new RandomStateScope(7))
            {
                model = new CausalLanguageModel(10, 8, 2, 2, 16, dropout);
                model.Build(new Shape(2, 4));
            }

            using var _ = new RandomStateScope(8);
            (Tensor logits, Checkpoint? checkpoint) = checkpointed ? model.ForwardCheckpointed(Ids(2, 4)) : (model.Forward(Ids(2, 4)), null);
            logits.Square().Sum().Backward();
            checkpoint?.Backward();
            return (logits.ToArray(), [.. model.Parameters().SelectMany(p => p.Value.Grad()!.ToArray())], model);
        }

        var plain = Run(0, false);
        var replayed = Run(0, true);
        Close(Tensor.FromArray(plain.Logits), Tensor.FromArray(replayed.Logits));
        Close(Tensor.FromArray(plain.Grads), Tensor.FromArray(replayed.Grads));
        var first = Run(0.1, true);
        var second = Run(0.1, true);
        // With dropout 0.1 two checkpointed runs must agree bit for bit, not just within
        // tolerance.
        Assert.Equal(first.Logits, second.Logits);
        Assert.Equal(first.Grads, second.Grads);

        // The replay draws the forward's dropout masks: the gradient predicts the change of the loss along itself.
        Parameter[] parameters = [.. first.Model.Parameters()];
        double[][] start = [.. parameters.Select(p => p.Value.ToArray())];
        // Moves every parameter to start + step·gradient and reruns under seed 8, so the dropout
        // masks match those behind first.Grads; the parameters are left at the last step used.
        double Loss(double step)
        {
            int offset = 0;
            foreach (var (parameter, values) in parameters.Zip(start))
            {
                parameter.Value.CopyFromInPlace(Tensor.FromArray(values.Select((w, i) => w + (step * first.Grads[offset + i])).ToArray(), [.. parameter.Value.Shape]));
                offset += values.Length;
            }

            using var _ = new RandomStateScope(8);
            return first.Model.ForwardCheckpointed(Ids(2, 4)).Logits.Square().Sum().ToScalar<double>();
        }

        // Central difference: (L(h) − L(−h)) / 2h approximates the directional derivative g·g, so
        // dividing by Σg² should give 1 to three decimals.
        Assert.Equal(1, (Loss(1e-5) - Loss(-1e-5)) / (2e-5 * first.Grads.Sum(g => g * g)), 3);
    }

    /// <summary>A scheme that adds a zero score bias, so masked attention takes the combined path.</summary>
    private sealed class ZeroBias : IPositionalScheme
    {
        public Tensor EncodeInput(Tensor embedding, int offset) => embedding;

        public (Tensor Query, Tensor Key) RotateQueryKey(Tensor query, Tensor key, int queryOffset, int keyOffset) => (query, key);

        /// <summary>
        /// The [1, 1, TQuery, TKey] bias broadcasts over batch and heads and adds zero to every
        /// score.
        /// </summary>
        public Tensor ScoreBias(long queryLength, long keyLength, int queryOffset, Dtype dtype, Device? device) =>
            Tensor.Zeros([1, 1, queryLength, keyLength], dtype);
    }
}
