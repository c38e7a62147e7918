/*
 * Tests VectorQuantizer and ResidualVectorQuantizer against a plain nearest-row search over a copy
 * of the codebook taken before the forward pass. The checks cover the chosen codes and vectors, a
 * loss of 0.25 times the mean squared gap, gradients that pass through the quantized output to the
 * input, and buffer updates that happen only while gradients are enabled. They also check that the
 * residual quantizer's levels decode by prefix. Buffers are compared as name-to-array snapshots.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class VectorQuantizerTests
{
    private static Tensor Input(int seed, params long[] shape)
    {
        var random = new Random(seed);
        int count = (int)shape.Aggregate(1L, (a, b) => a * b);
        return Tensor.FromArray([.. Enumerable.Range(0, count).Select(_ => random.NextDouble() * 2 - 1)], shape, Dtype.Float32);
    }

    private static Dictionary<string, double[]> State(Module module) =>
        module.NamedBuffers().ToDictionary(b => b.Key, b => b.Value.ToArray());

    private static void AssertClose(double[] expected, double[] actual) =>
        Assert.All(expected.Zip(actual), p => Assert.Equal(p.First, p.Second, 1e-5));

    // The squared distances of a vector to every codebook row, scanned the plain way.
    private static int Nearest(double[] codebook, double[] x, int offset) =>
        Enumerable.Range(0, codebook.Length / 4)
            .MinBy(c => Enumerable.Range(0, 4).Sum(d => Math.Pow(x[offset + d] - codebook[(c * 4) + d], 2)));

    /// <summary>
    /// Codes are laid out levels first, so narrowing dimension 0 keeps the first count levels.
    /// </summary>
    private static Tensor Levels(Tensor codes, long count) => codes.Narrow(0, 0, count);

    [Fact]
    public void ForwardPicksNearestRowsPassesGradientsAndMovesTheEmaBuffers()
    {
        using var _ = new RandomStateScope(3);
        var vq = new VectorQuantizer(4, 8);
        Tensor x = Input(1, 2, 3, 4);
        x.RequiresGrad = true;
        // The codebook and buffers are copied before the forward pass, because training-mode
        // forward moves the buffers.
        double[] codebook = vq.Codebook.ToArray(), values = x.ToArray();
        var before = State(vq);

        VectorQuantizerOutput output = vq.ForwardWithLoss(x);
        Assert.Equal([2L, 3], output.Codes.Shape.ToArray());
        long[] codes = output.Codes.ToArray<long>();
        Assert.Equal(Enumerable.Range(0, 6).Select(v => (long)Nearest(codebook, values, v * 4)), codes);
        double[] expected = [.. codes.SelectMany(c => codebook.Skip((int)c * 4).Take(4))];
        AssertClose(expected, output.Quantized.ToArray());
        // The expected loss is 0.25 times the mean squared difference between the inputs and their
        // chosen codebook rows.
        Assert.Equal(0.25 * values.Zip(expected).Average(p => Math.Pow(p.First - p.Second, 2)), output.Loss.ToArray()[0], 1e-5);

        output.Quantized.Mul(output.Quantized.FullLike(3.0)).Sum().Backward();
        // The gradient of sum(3 · quantized) reaches x as 3 everywhere, as if quantized were x
        // itself.
        Assert.All(x.Grad()!.ToArray(), g => Assert.Equal(3.0, g, 1e-6));
        var after = State(vq);
        Assert.All(["cluster_size", "codebook_avg", "codebook"], name => Assert.NotEqual(before[name], after[name]));
    }

    [Fact]
    public void WithoutGradientsBuffersStayAndCodesDecodeToCodebookRows()
    {
        using var _ = new RandomStateScope(4);
        var vq = new VectorQuantizer(4, 8);
        Tensor x = Input(2, 5, 4);
        var before = State(vq);
        using (new NoGradScope())
        {
            VectorQuantizerOutput output = vq.ForwardWithLoss(x);
            // With gradients off, the forward pass leaves every buffer unchanged, and Quantize and
            // Dequantize agree with ForwardWithLoss.
            Assert.Equal(before, State(vq));
            Tensor codes = vq.Quantize(x);
            Assert.Equal(output.Codes.ToArray<long>(), codes.ToArray<long>());
            AssertClose(output.Quantized.ToArray(), vq.Dequantize(codes).ToArray());
        }

        // Float codes and vectors of width 3 are rejected.
        Assert.Throws<ArgumentException>(() => vq.Dequantize(Tensor.FromArray<double>([0, 1], [2])));
        Assert.Throws<ArgumentException>(() => vq.Quantize(Input(2, 5, 3)));
        Assert.Throws<ArgumentException>(() => vq.ForwardWithLoss(Input(2, 5, 3)));
    }

    [Fact]
    public void ResidualQuantizerStacksLevelsSumsLossesAndDecodesPrefixes()
    {
        using var _ = new RandomStateScope(5);
        var rvq = new ResidualVectorQuantizer(4, 3, 8);
        Tensor x = Input(3, 2, 5, 4);
        using var grad = new NoGradScope();
        ResidualVectorQuantizerOutput output = rvq.ForwardWithLoss(x);
        // The codes have shape (3, 2, 5), which is 3 levels over the (2, 5) positions.
        Assert.Equal([3L, 2, 5], output.Codes.Shape.ToArray());
        AssertClose(output.Quantized.ToArray(), rvq.Dequantize(rvq.Quantize(x)).ToArray());

        // Level k quantizes what the first k levels left, so its loss is 0.25 · mean((x - decode(k + 1 levels))²).
        double[] values = x.ToArray();
        // Levels(codes, k) decodes the first k levels, so k runs from 1 to 3 to cover every
        // level's residual.
        double loss = Enumerable.Range(1, 3).Sum(k =>
            0.25 * values.Zip(rvq.Dequantize(Levels(output.Codes, k)).ToArray()).Average(p => Math.Pow(p.First - p.Second, 2)));
        Assert.Equal(loss, output.Loss.ToArray()[0], 1e-5);
        // Four levels of codes are rejected by a quantizer that has three.
        Assert.Throws<ArgumentException>(() => rvq.Dequantize(Tensor.Cat([output.Codes, Levels(output.Codes, 1)], 0)));
    }
}
