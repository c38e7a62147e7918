/*
 * Checks each sequence module's whole-sequence path against a step-by-step path over the same
 * input. That covers Rnn and Lstm steps against Forward, Scan folds, masked SequencePool,
 * SelectiveScan in three forms, Mamba decoding and SsmLanguageModel decoding. Input data comes
 * from System.Random with fixed seeds, while module weights are fixed by RandomStateScope.
 * SequenceMaskScope supplies a padding mask and per-row lengths to modules called inside it, which
 * the padded-row and pooling tests rely on.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class SequenceModelTests
{
    private static Tensor T(double[] values, params long[] shape) => Tensor.FromArray(values, shape, Dtype.Float32);

    private static Tensor Rand(Random random, double low, double high, params long[] shape) =>
        T([.. Enumerable.Range(0, (int)shape.Aggregate(1L, (a, b) => a * b)).Select(_ => low + ((high - low) * random.NextDouble()))], shape);

    private static Tensor Ids(params long[] ids) => Tensor.FromArray(ids, [ids.Length], Dtype.Int64);

    private static void Close(Tensor expected, Tensor actual, double tolerance = 1e-5)
    {
        Assert.Equal(expected.Shape.ToArray(), actual.Shape.ToArray());
        foreach (var (e, a) in expected.ToArray().Zip(actual.ToArray()))
        {
            // The tolerance grows with the expected value: 1e-5 allows 2e-5 at e = 1 and 1.1e-4 at
            // e = 10.
            Assert.True(Math.Abs(e - a) <= tolerance * (1 + Math.Abs(e)), $"expected {e}, got {a}");
        }
    }

    private static void AssertGradientsReachEveryWeight(Module module, Tensor loss)
    {
        loss.Backward();
        // The check fails both for a missing gradient, where the null-conditional gives null and
        // null is not true, and for an all-zero one. The parameter name is the failure message.
        Assert.All(module.NamedParameters(), p => Assert.True(p.Value.Value.Grad()?.ToArray().Any(g => g != 0) == true, p.Key));
    }

    [Fact]
    public void RnnAndLstmUnrollTheirStepsAndReachEveryWeight()
    {
        using var _ = new RandomStateScope(1);
        // The layout is batch 2, time 3, features 4, so Select(1, t) takes time step t.
        Tensor x = Rand(new Random(1), -1, 1, 2, 3, 4);
        var rnn = new Rnn(4, 5);
        var lstm = new Lstm(4, 5);
        Tensor hidden = Tensor.Zeros([2, 5], Dtype.Float32);
        LstmState state = LstmState.Zeros(2, 5, Dtype.Float32);
        var rnnSteps = new List<Tensor>();
        var lstmSteps = new List<Tensor>();
        for (int t = 0; t < 3; t++)
        {
            // Each step's hidden state feeds the next step. The final values of hidden and state
            // serve as references for the whole-sequence calls.
            rnnSteps.Add(hidden = rnn.Step(x.Select(1, t), hidden));
            lstmSteps.Add((state = lstm.Step(x.Select(1, t), state)).Hidden);
        }

        Tensor rnnOut = rnn.Forward(x), lstmOut = lstm.Forward(x);
        Close(Tensor.Stack(rnnSteps, 1), rnnOut);
        Close(Tensor.Stack(lstmSteps, 1), lstmOut);
        // ForwardFinal must equal the last time step, index 2, of the full output.
        Close(rnnOut.Select(1, 2), rnn.ForwardFinal(x));
        Close(lstmOut.Select(1, 2), lstm.ForwardFinal(x));
        Close(hidden, rnn.ForwardSequence(x).FinalState);
        Close(state.Cell, lstm.ForwardSequence(x).State.Cell);
        AssertGradientsReachEveryWeight(rnn, rnnOut.Square().Sum());
        AssertGradientsReachEveryWeight(lstm, lstmOut.Square().Sum());
    }

    [Fact]
    public void PaddedRowsEndInTheStateOfTheRowRunAlone()
    {
        using var _ = new RandomStateScope(2);
        Tensor x = Rand(new Random(2), -1, 1, 2, 4, 3);
        // Row 1 cut to its first 2 steps is the reference run alone. The mask and lengths below
        // mark just those 2 steps of row 1 as real.
        Tensor alone = x.Narrow(0, 1, 1).Narrow(1, 0, 2);
        var rnn = new Rnn(3, 4);
        var lstm = new Lstm(3, 4);
        Tensor mask = Tensor.FromArray(new bool[] { true, true, true, true, true, true, false, false }, [2, 4]);
        Tensor rnnAlone = rnn.ForwardFinal(alone);
        LstmState single = lstm.ForwardSequence(alone).State;
        using (new SequenceMaskScope(mask, Ids(4, 2)))
        {
            // Row 1's final state must ignore its two padded steps.
            Close(rnnAlone, rnn.ForwardSequence(x).FinalState.Narrow(0, 1, 1));
            LstmState padded = lstm.ForwardSequence(x).State;
            Close(single.Hidden, padded.Hidden.Narrow(0, 1, 1));
            Close(single.Cell, padded.Cell.Narrow(0, 1, 1));
        }

        // A mask of 3 steps does not fit the 4-step input, so both modules reject it.
        using (new SequenceMaskScope(mask.Narrow(1, 0, 3), Ids(3, 2)))
        {
            Assert.Throws<ArgumentException>(() => rnn.Forward(x));
            Assert.Throws<ArgumentException>(() => lstm.Forward(x));
        }
    }

    [Fact]
    public void ScanThreadsTheCarryInTimeOrder()
    {
        // carry ← 2·carry + x_t over x = 1, 2, 3 from zero: 1, 4, 11.
        Tensor x = T([1, 2, 3], 1, 3, 1);
        Tensor zero = Tensor.Zeros([1, 1], Dtype.Float32);
        // Fold returns only the final carry.
        Close(T([11], 1, 1), Scan.Fold(x, zero, (step, carry) => carry + carry + step));
        var (outputs, last) = Scan.Sequence(x, zero, (step, carry) =>
        {
            Tensor next = carry + carry + step;
            return (next, next);
        });
        Close(T([1, 4, 11], 1, 3, 1), outputs);
        Close(T([11], 1, 1), last);
        // Unfold runs 3 steps from carry 1.0, emitting the carry and then doubling it. That gives
        // outputs 1, 2, 4 and a final carry of 8.
        var (generated, final) = Scan.Unfold(3, 1.0, carry => (T([carry], 1, 1), carry * 2));
        Close(T([1, 2, 4], 1, 3, 1), generated);
        Assert.Equal(8.0, final);

        // A sequence with zero time steps is rejected.
        Tensor empty = Tensor.Zeros([1, 0, 1], Dtype.Float32);
        Assert.Throws<ArgumentException>(() => Scan.Fold(empty, zero, (step, carry) => carry));
        Assert.Throws<ArgumentException>(() => Scan.Sequence(empty, zero, (step, carry) => (step, carry)));
    }

    [Fact]
    public void SequencePoolGivesHandComputedVectors()
    {
        // Row 1 is two real tokens and one padded (-1, 12) that the masked pools must ignore.
        Tensor x = T([1, 2, 3, -4, 5, 6, 7, -8, 9, 10, -1, 12], 2, 3, 2);
        Tensor Pool(SequencePooling mode) => new SequencePool(mode).Forward(x);
        Close(T([5, 6, -1, 12], 2, 2), Pool(SequencePooling.Last));
        // The unmasked means are (1 + 3 + 5)/3 = 3 and (2 - 4 + 6)/3 = 4/3 for row 0, and (7 + 9 -
        // 1)/3 = 5 and (-8 + 10 + 12)/3 = 14/3 for row 1.
        Close(T([3, 4 / 3.0, 5, 14 / 3.0], 2, 2), Pool(SequencePooling.Mean));
        Close(T([5, 6, 9, 12], 2, 2), Pool(SequencePooling.Max));
        using var scope = new SequenceMaskScope(Tensor.FromArray(new bool[] { true, true, true, true, true, false }, [2, 3]), Ids(3, 2));
        // Masked Last takes row 1's second token, and masked Mean gives (7 + 9)/2 = 8 and (-8 +
        // 10)/2 = 1.
        Close(T([5, 6, 9, 10], 2, 2), Pool(SequencePooling.Last));
        Close(T([3, 4 / 3.0, 8, 1], 2, 2), Pool(SequencePooling.Mean));
        Close(T([5, 6, 9, 10], 2, 2), Pool(SequencePooling.Max));
    }

    [Fact]
    public void SelectiveScanParallelAndStepAgreeWithRecurrent()
    {
        var random = new Random(5);
        // Shapes are batch 2, 5 steps, 3 channels and state size 4. Delta is drawn positive and a
        // negative, and a is [channels, state].
        Tensor input = Rand(random, -1, 1, 2, 5, 3), delta = Rand(random, 0.1, 1, 2, 5, 3), a = Rand(random, -2, -0.1, 3, 4);
        Tensor b = Rand(random, -1, 1, 2, 5, 4), c = Rand(random, -1, 1, 2, 5, 4), skip = Rand(random, -1, 1, 3);
        Tensor recurrent = SelectiveScan.Recurrent(input, delta, a, b, c, skip);
        // The parallel form is allowed a looser 1e-4 tolerance against the recurrent reference.
        Close(recurrent, SelectiveScan.Parallel(input, delta, a, b, c, skip), 1e-4);
        Tensor state = Tensor.Zeros([2, 3, 4], Dtype.Float32);
        for (int t = 0; t < 5; t++)
        {
            (Tensor output, state) = SelectiveScan.Step(state, input.Select(1, t), delta.Select(1, t), a, b.Select(1, t), c.Select(1, t), skip);
            Close(recurrent.Select(1, t), output);
        }

        // The rejected cases are b with 4 steps against 5, a with 2 rows against 3 channels, and a
        // state of size 3 against 4. Recurrent is called there without skip.
        Tensor shortB = b.Narrow(1, 0, 4);
        Assert.Throws<ArgumentException>(() => SelectiveScan.Parallel(input, delta, a, shortB, c, skip));
        Assert.Throws<ArgumentException>(() => SelectiveScan.Recurrent(input, delta, a.Narrow(0, 0, 2), b, c));
        Assert.Throws<ArgumentException>(() => SelectiveScan.Step(state.Narrow(2, 0, 3), input.Select(1, 0), delta.Select(1, 0), a, b.Select(1, 0), c.Select(1, 0)));
    }

    [Fact]
    public void MambaDecodeStepsReproduceForwardAndGradientsReachEveryWeight()
    {
        using var _ = new RandomStateScope(6);
        var mamba = new Mamba(4, stateDim: 3, convKernel: 3, expand: 2);
        Tensor x = Rand(new Random(6), -1, 1, 2, 5, 4);
        Tensor y = mamba.Forward(x);
        Assert.Equal([2, 5, 4], y.Shape.ToArray());
        // A null state starts decoding, and each step's returned state feeds the next.
        MambaState? state = null;
        for (int t = 0; t < 5; t++)
        {
            (Tensor output, MambaState next) = mamba.DecodeStep(x.Select(1, t), state);
            Close(y.Select(1, t), output, 1e-4);
            state = next;
        }

        AssertGradientsReachEveryWeight(mamba, y.Square().Sum());
    }

    [Fact]
    public void SsmLanguageModelDecodesTheLogitsOfItsForward()
    {
        using var _ = new RandomStateScope(7);
        var model = new SsmLanguageModel(vocabSize: 7, modelDim: 4, numLayers: 2, stateDim: 3, convKernel: 2);
        Tensor ids = Tensor.FromArray(new long[] { 1, 4, 0, 6, 2, 2, 5, 3 }, [2, 4], Dtype.Int64);
        // The model is built from the (2, 4) id shape before Forward runs.
        model.Build(new Shape([2, 4]));
        Tensor logits = model.Forward(ids);
        Assert.Equal([2, 4, 7], logits.Shape.ToArray());
        // Decoding only the first 3 tokens leaves step 3 for the reorder check below.
        SsmDecodeState state = model.StartDecode();
        for (int t = 0; t < 3; t++)
        {
            (Tensor output, state) = model.DecodeStep(ids.Select(1, t), state);
            Close(logits.Select(1, t), output, 1e-4);
        }

        // Both beams continue from row 1: each reproduces row 1's last logits.
        Tensor row1 = Ids(1, 1);
        // Reorder with indices [1, 1] makes both rows of the state continue row 1. Feeding row 1's
        // fourth token must then reproduce its step-3 logits in both rows.
        Tensor last = model.DecodeStep(ids.Select(1, 3).IndexSelect(0, row1), state.Reorder(row1)).Output;
        Close(logits.Select(1, 3).IndexSelect(0, row1), last, 1e-4);
    }
}
