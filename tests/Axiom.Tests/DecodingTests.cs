/*
 * Tests the decoding routines against a hand-written loop over a small seeded CausalLanguageModel,
 * fed one token column per DecodeStep. Each Decode routine receives that step as a function plus a
 * start state and threads the state through every call. The routines must reproduce the loop's
 * greedy tokens, pad after end-of-sequence, continue ragged prompts separately, search beams and
 * speculate with a draft model. Sampling, logit processors and teacher forcing are checked on
 * small hand-built tensors.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class DecodingTests
{
    private const int Vocab = 7;
    private const double NegInf = double.NegativeInfinity;

    private static CausalLanguageModel Model(long seed)
    {
        using var _ = new RandomStateScope(seed);
        // Dropout 0 keeps every step deterministic, so runs from the same start give the same
        // tokens.
        var model = new CausalLanguageModel(Vocab, 8, 2, 1, 16, dropout: 0, maxLength: 32);
        model.Build(new Shape(1, 1));
        return model;
    }

    /// <summary>
    /// Adapts DecodeStep to the function the Decode routines take: a token column and a state in,
    /// logits and the next state out.
    /// </summary>
    private static Func<Tensor, CausalDecodeState, (Tensor, CausalDecodeState)> Step(CausalLanguageModel model) =>
        (token, state) => model.DecodeStep(token, state);

    private static Tensor Ids(long[] values, params long[] shape) => Tensor.FromArray(values, shape);

    private static Tensor Floats(double[] values, params long[] shape) => Tensor.FromArray(values, shape, Dtype.Float32);

    /// <summary>
    /// Natural logs of probabilities; a probability 0 becomes negative infinity, a masked entry.
    /// </summary>
    private static Tensor LogProbs(double[] probabilities, params long[] shape) =>
        Floats([.. probabilities.Select(p => Math.Log(p))], shape);

    private static void Close(double[] expected, Tensor actual)
    {
        double[] values = actual.ToArray();
        Assert.Equal(expected.Length, values.Length);
        for (int i = 0; i < values.Length; i++)
            Assert.Equal(expected[i], values[i], 5);
    }

    /// <summary>Feeds every prompt column by hand, then takes the argmax of each step: [N, length] row-major.</summary>
    private static long[] ArgmaxLoop(CausalLanguageModel model, Tensor prompt, int length)
    {
        // The logits after the last prompt column pick the first new token, and each pick is fed
        // back, so the final step's logits go unused.
        var state = model.StartDecode();
        Tensor logits = null!;
        for (int t = 0; t < prompt.Shape[1]; t++)
            (logits, state) = model.DecodeStep(prompt.Select(1, t), state);
        var columns = new List<Tensor>();
        for (int i = 0; i < length; i++)
        {
            columns.Add(logits.Argmax(dim: 1));
            (logits, state) = model.DecodeStep(columns[^1], state);
        }
        // Stacking on dimension 1 gives [N, length], which ToArray flattens row by row.
        return Tensor.Stack(columns, 1).ToArray<long>();
    }

    /// <summary>Pads each row after its first eos: the tokens, mask and lengths a GeneratedBatch must hold.</summary>
    private static void AssertPadded(long[] plain, int length, long eos, long pad, GeneratedBatch batch)
    {
        var tokens = (long[])plain.Clone();
        var mask = new bool[plain.Length];
        var lengths = new long[plain.Length / length];
        for (int row = 0; row < lengths.Length; row++)
        {
            bool ended = false;
            for (int i = row * length; i < (row + 1) * length; i++)
            {
                mask[i] = !ended;
                if (ended) tokens[i] = pad; else lengths[row]++;
                // Mask and length are set before ended updates, so eos is kept and counted: with
                // eos 1, row 2 5 6 1 3 2 becomes 2 5 6 1 9 9 with length 4.
                ended |= plain[i] == eos;
            }
        }
        Assert.Equal(tokens, batch.Tokens.ToArray<long>());
        Assert.Equal(mask, batch.Mask.ToArray<bool>());
        Assert.Equal(lengths, batch.Lengths.ToArray<long>());
    }

    [Fact]
    public void PrimeThenGreedyGenerateMatchesArgmaxLoop()
    {
        var model = Model(6);
        Tensor prompt = Ids([1, 2, 3, 4, 5, 6], 2, 3);
        // Generate starts by feeding its token argument, as with the plain start tokens further
        // down. To match ArgmaxLoop, Prime must return the final prompt column unfed, with the
        // earlier columns in state.
        var (last, state) = Decode.Prime(prompt, model.StartDecode(), Step(model));
        Tensor tokens = Decode.Generate(last, state, Step(model), DecodeStrategy.Greedy, 4);
        Assert.Equal(Dtype.Int64, tokens.Dtype);
        Assert.Equal([2L, 4], tokens.Shape.ToArray());
        Assert.Equal(ArgmaxLoop(model, prompt, 4), tokens.ToArray<long>());
    }

    [Fact]
    public void GenerateWithEosPadsAfterTheFirstEos()
    {
        var model = Model(6);
        Tensor prompt = Ids([1, 2, 3, 4, 5, 6], 2, 3);
        long[] plain = ArgmaxLoop(model, prompt, 6); // rows 2 5 6 1 3 2 and 5 6 1 3 2 5
        // Token 1 ends row 0 at its fourth token and row 1 at its third, so 4 and 3 tokens survive
        // before the 9s.
        long eos = plain[3];
        var (last, state) = Decode.Prime(prompt, model.StartDecode(), Step(model));
        var batch = Decode.Generate(last, state, Step(model), DecodeStrategy.Greedy, 6, eos, pad: 9);
        AssertPadded(plain, 6, eos, 9, batch);
    }

    [Fact]
    public void GenerateRaggedContinuesEachPromptAsIfAlone()
    {
        var model = Model(2);
        Tensor prompts = Ids([1, 2, 3, 4, 5, 0, 6, 0, 0], 3, 3);
        // Each row's prompt is its first lengths[row] columns; the zeros after them are filler.
        GeneratedBatch Ragged(long[] lengths) => Decode.GenerateRagged(prompts, Ids(lengths, 3), model.StartDecode(),
            Step(model), DecodeStrategy.Greedy, 4, eos: 99);
        var batch = Ragged([3, 2, 1]);
        // Each row must equal a batch-of-one run of its own prompt, so the filler never reaches
        // the state.
        long[] expected = [.. ArgmaxLoop(model, Ids([1, 2, 3], 1, 3), 4), .. ArgmaxLoop(model, Ids([4, 5], 1, 2), 4),
            .. ArgmaxLoop(model, Ids([6], 1, 1), 4)];
        Assert.Equal(expected, batch.Tokens.ToArray<long>());
        Assert.Equal([4L, 4, 4], batch.Lengths.ToArray<long>());
        // Lengths of 0 and lengths above the 3 prompt columns are both rejected.
        Assert.Throws<ArgumentException>(() => Ragged([0, 2, 1]));
        Assert.Throws<ArgumentException>(() => Ragged([4, 2, 1]));
    }

    [Fact]
    public void BeamSearchOfWidthOneIsGreedyAndWidthTwoFindsTheBetterTotal()
    {
        var model = Model(4);
        Tensor prompt = Ids([1, 2, 3, 4], 2, 2);
        var (last, state) = Decode.Prime(prompt, model.StartDecode(), Step(model));
        // The reorder function rearranges state rows to follow surviving beams; with width 1 the
        // search reduces to greedy.
        Tensor beam = Decode.BeamSearch(last, state, Step(model), (s, lanes) => s.Reorder(lanes), 1, 5);
        Assert.Equal(ArgmaxLoop(model, prompt, 5), beam.ToArray<long>());

        // From 0 greedy takes 1 (0.6) then 0 (0.4): 0.24; 2 (0.4) then 0 (0.9) totals 0.36.
        // From 2: 0 (0.9) then 1 (0.6) totals 0.54, above 0 then 2 (0.36).
        Tensor table = LogProbs([0, 0.6, 0.4, 0.4, 0.3, 0.3, 0.9, 0.06, 0.04], 3, 3);
        // The step ignores its integer state and returns each token's table row, so reordering has
        // nothing to move; width 2, two steps.
        Tensor best = Decode.BeamSearch(Ids([0, 2], 2), 0, (token, s) => (table.IndexSelect(0, token), s), (s, _) => s, 2, 2);
        Assert.Equal([2L, 0, 0, 1], best.ToArray<long>());
    }

    [Fact]
    public void SpeculativeDecodingReturnsTheTargetsGreedyTokens()
    {
        var target = Model(5);
        var draft = Model(6);
        Tensor prompt = Ids([1, 5], 2, 1);
        Tensor start = prompt.Select(1, 0);
        long[] greedy = ArgmaxLoop(target, prompt, 6); // rows 0 2 0 2 6 4 and 3 0 2 3 0 2
        long[] Run(CausalLanguageModel model, ISpeculativeStrategy strategy) => Decode.Speculative(start, model.StartDecode(),
            target.StartDecode(), Step(model), Step(target), strategy, 2, 6).ToArray<long>();
        Assert.Equal(greedy, Run(target, SpeculativeStrategy.Greedy));
        // The result must be the target's greedy tokens whether the draft is the target itself or
        // a different model.
        Assert.Equal(greedy, Run(draft, SpeculativeStrategy.Greedy));
        // The same seed gives the same sampled tokens on two runs.
        Assert.Equal(Run(draft, SpeculativeStrategy.Sampled(1.0, 11)), Run(draft, SpeculativeStrategy.Sampled(1.0, 11)));

        var batch = Decode.Speculative(start, draft.StartDecode(), target.StartDecode(), Step(draft), Step(target),
            SpeculativeStrategy.Greedy, 3, 6, eos: 2, pad: 9);
        // With eos 2, row 0 keeps 0 2 and row 1 keeps 3 0 2; the rest becomes 9.
        AssertPadded(greedy, 6, 2, 9, batch);
    }

    [Fact]
    public void SampledStrategyIsReproducibleAndDrawsOnlyUnmaskedTokens()
    {
        var model = Model(6);
        Tensor start = Ids([1, 2], 2);
        long[] Draw(long seed) => Decode.Generate(start, model.StartDecode(), Step(model),
            DecodeStrategy.Sampled(1.5, seed), 8).ToArray<long>();
        Assert.Equal(Draw(3), Draw(3));

        // Each row has one finite logit, index 2 in row 0 and index 0 in row 1. Five draws from
        // one strategy object must always pick them.
        Tensor masked = Floats([NegInf, NegInf, 0, NegInf, 0, NegInf, NegInf, NegInf], 2, 4);
        var strategy = DecodeStrategy.Sampled(1.0, 7);
        for (int i = 0; i < 5; i++)
            Assert.Equal([2L, 0], strategy.SelectToken(masked).ToArray<long>());
    }

    [Fact]
    public void LogitProcessorsGiveHandComputedLogits()
    {
        Tensor logits = Floats([2, 4, -1, -3], 1, 4);
        Close([1, 2, -0.5, -1.5], LogitProcessor.Temperature(2).Process(logits));
        // TopK keeps every logit tied with the k-th largest: both 1s stay, and only the 0 becomes
        // negative infinity.
        Close([3, 1, 1, NegInf], LogitProcessor.TopK(2).Process(Floats([3, 1, 1, 0], 1, 4)));
        Tensor probs = LogProbs([0.2, 0.5, 0.3, 0.7, 0.2, 0.1], 2, 3);
        // Tokens are kept from most probable down until their sum reaches 0.6. Row 0 needs 0.5 and
        // 0.3 and drops 0.2, while row 1's 0.7 suffices alone.
        Close([NegInf, Math.Log(0.5), Math.Log(0.3), Math.Log(0.7), NegInf, NegInf], LogitProcessor.TopP(0.6).Process(probs));
        // Each token seen before is penalized once, duplicates included: token 0's logit 2 is
        // halved to 1 and token 2's -1 doubled to -2.
        Close([1, 4, -2, -3], LogitProcessor.RepetitionPenalty(2, Ids([0, 0, 2], 1, 3)).Process(logits));
        // Scaling to [1, 2, -0.5, -1.5] and keeping the top one leaves only 2.
        Close([NegInf, 2, NegInf, NegInf], LogitProcessor.Compose(LogitProcessor.Temperature(2), LogitProcessor.TopK(1)).Process(logits));

        // Logits need a batch dimension, so a 1-D tensor is rejected.
        Assert.Throws<ArgumentException>(() => LogitProcessor.TopK(1).Process(Floats([1, 2], 2)));
        // Bad settings fail at construction; ThrowsAny also accepts derived types such as
        // ArgumentOutOfRangeException.
        Assert.ThrowsAny<ArgumentException>(() => LogitProcessor.Temperature(0));
        Assert.ThrowsAny<ArgumentException>(() => LogitProcessor.TopK(0));
        Assert.ThrowsAny<ArgumentException>(() => LogitProcessor.TopP(-0.5));
        Assert.ThrowsAny<ArgumentException>(() => LogitProcessor.RepetitionPenalty(0, Ids([0], 1, 1)));
    }

    [Fact]
    public void TeacherForcingShiftsTargetsBehindBos()
    {
        // Each row shifts right behind bos 9 and drops its last token: 1 2 3 becomes 9 1 2.
        Assert.Equal([9L, 1, 2, 9, 4, 5], TeacherForcing.DecoderInput(Ids([1, 2, 3, 4, 5, 6], 2, 3), 9).ToArray<long>());
        // A float tensor is rejected as token ids.
        Assert.Throws<ArgumentException>(() => TeacherForcing.DecoderInput(Floats([1, 2], 1, 2), 9));
    }
}
