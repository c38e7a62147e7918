/*
 * Checks the functional convolution and pooling operators against hand-computed values,
 * ShapeMath's shape predictions and argument checks, and central finite differences for gradients.
 * T builds Float64 tensors, precise enough for the six-decimal gradient comparisons.
 */
namespace Axiom.Tests;

public class ConvolutionTests
{
    /// <summary>
    /// One-element stride, padding and dilation arrays for the 1-D operators.
    /// </summary>
    private static readonly long[] One = [1], Two = [2], Zero = [0];

    private static Tensor T(double[] values, params long[] shape) => Tensor.FromArray(values, shape, Dtype.Float64);

    private static double[] Range(int count, double start = 0) => [.. Enumerable.Range(0, count).Select(i => start + i)];

    [Fact]
    public void ConvolutionsMatchHandComputedValues()
    {
        // Channel 0: 1..9 under a diagonal kernel; channel 1: ones under a ones kernel counts the cells inside the padding.
        Tensor x = T([.. Range(9, 1), .. Enumerable.Repeat(1d, 9)], 1, 2, 3, 3);
        Tensor w = T([1, 0, 0, 1, 1, 1, 1, 1], 2, 1, 2, 2);
        // Groups 2 give each channel its own kernel. Channel 0's last window puts x[1, 1] and x[2,
        // 2] on the diagonal, 5 + 9 = 14; channel 1's first window holds one real cell, 1 + 10 =
        // 11.
        Tensor y = x.Conv2d(w, T([0, 10], 2), [2, 2], [1, 1], [1, 1], groups: 2);
        Assert.Equal([1, 2, 2, 2], y.Shape.ToArray());
        Assert.Equal([1, 3, 7, 14, 11, 12, 12, 14], y.ToArray());
        Assert.Equal([1, 2, 2, 2], ShapeMath.Conv2d([1, 2, 3, 3], [2, 1, 2, 2], [2, 2], [1, 1], [1, 1], 2));

        // Each input scatters x·[1, 10] at 2i - 1; the first value falls in the padding, output padding keeps the last.
        Tensor z = T([1, 2, 3], 1, 1, 3).ConvTranspose1d(T([1, 10], 1, 1, 2), T([0.5], 1), Two, One, One, One, 1);
        Assert.Equal([10.5, 2.5, 20.5, 3.5, 30.5], z.ToArray());
        // Length (3 - 1)·2 - 2·1 + (2 - 1) + 1 + 1 = 5.
        Assert.Equal([1, 1, 5], ShapeMath.ConvTranspose1d([1, 1, 3], [1, 1, 2], Two, One, One, One, 1));
        // Three input channels cannot form two groups of the weight's one channel each.
        Assert.Throws<ArgumentException>(() => ShapeMath.Conv1d([1, 3, 5], [4, 1, 2], One, Zero, One, 2));
        // Conv1d needs 3-D input, so the 4-D x is rejected.
        Assert.Throws<ArgumentException>(() => x.Conv1d(T([1, 1], 1, 1, 2), null, One, Zero, One, 1));
    }

    [Fact]
    public void ConvolutionGradientsMatchFiniteDifferences()
    {
        AssertGradients(t => t[0].Conv2d(t[1], t[2], [2, 1], [1, 0], [1, 2], 2), [2, 4, 5, 5], [4, 2, 3, 2], [4]);
        // A transposed weight is [in, out / groups, ...]: [4, 3, 2, 3] with 2 groups gives 6
        // output channels, matching the bias.
        AssertGradients(t => t[0].ConvTranspose2d(t[1], t[2], [2, 1], [1, 0], [1, 0], [1, 2], 2), [2, 4, 3, 3], [4, 3, 2, 3], [6]);
        AssertGradients(t => t[0].Conv1d(t[1], t[2], One, One, One, 3), [1, 3, 5], [3, 1, 2], [3]); // depth-wise, as in Mamba
        AssertGradients(t => t[0].ConvTranspose1d(t[1], null, Two, Zero, One, [3], 1), [2, 2, 3], [2, 3, 2]);
    }

    [Fact]
    public void MaxPoolSkipsPaddingAndRoutesGradientsToMaxima()
    {
        // x[r, c] = 4r + c - 20, all negative; 3x3 windows, stride 2, padding 1, ceil mode: rows {-1..1}, {1..3}, {3..5}.
        Tensor x = T(Range(16, -20), 1, 1, 4, 4);
        x.RequiresGrad = true;
        Tensor y = x.MaxPool2d([3, 3], [2, 2], [1, 1], [1, 1], ceilMode: true);
        Assert.Equal([-15, -13, -13, -7, -5, -5, -7, -5, -5], y.ToArray());
        y.Sum().Backward();
        // Each window passes its gradient to its maximum: x[3, 3] = -5 wins four windows, and x[1,
        // 3] and x[3, 1] two each.
        Assert.Equal([0, 0, 0, 0, 0, 1, 0, 2, 0, 0, 0, 0, 0, 2, 0, 4], x.Grad()!.ToArray());

        Assert.Equal([1, 1, 3, 3], ShapeMath.Pool2d([1, 1, 5, 5], [2, 2], [2, 2], [1, 1], [1, 1], true)); // the 4th window would start in the right padding
        // Floor mode without padding: (5 - 2) / 2 + 1 = 2.
        Assert.Equal([1, 1, 2, 2], ShapeMath.Pool2d([1, 1, 5, 5], [2, 2], [2, 2], [0, 0], [1, 1], false));
        // With stride null the dilated window spans 3 cells; the 2x2 result, (5 - 3) / 2 + 1,
        // needs a stride of 2, the kernel size.
        Assert.Equal([1, 1, 2, 2], T(Range(25), 1, 1, 5, 5).MaxPool2d([2, 2], null, [0, 0], [2, 2], false).Shape.ToArray());
        // Padding 2 on a 2-wide window is rejected.
        Assert.Throws<ArgumentException>(() => x.MaxPool2d([2, 2], null, [2, 2], [1, 1], false));
    }

    /// <summary>
    /// The loss is the sum of squares of op's output. Each gradient from Backward is compared, one
    /// element at a time, with (L(v + h) - L(v - h)) / 2h for h = 1e-5.
    /// </summary>
    private static void AssertGradients(Func<Tensor[], Tensor> op, params long[][] shapes)
    {
        var random = new Random(7);
        // A fixed seed gives the same values in [-0.5, 0.5) on every run.
        double[][] values = [.. shapes.Select(shape => Range((int)shape.Aggregate(1L, (a, b) => a * b)).Select(_ => random.NextDouble() - 0.5).ToArray())];
        // Each call builds fresh tensors from copies, so perturbed evaluations leave the tensors
        // whose gradients are checked untouched.
        Tensor[] Inputs() => [.. values.Select((v, i) => T((double[])v.Clone(), shapes[i]))];
        Tensor Loss(Tensor[] inputs) => op(inputs).Square().Sum();

        Tensor[] inputs = Inputs();
        foreach (Tensor input in inputs)
        {
            input.RequiresGrad = true;
        }

        Loss(inputs).Backward();
        for (int i = 0; i < values.Length; i++)
        {
            double[] grad = inputs[i].Grad()!.ToArray();
            for (int j = 0; j < values[i].Length; j++)
            {
                values[i][j] += 1e-5;
                double up = Loss(Inputs()).ToScalar<double>();
                // Moves from +h to -h; the next step restores the value before the next element.
                values[i][j] -= 2e-5;
                double down = Loss(Inputs()).ToScalar<double>();
                values[i][j] += 1e-5;
                Assert.Equal((up - down) / 2e-5, grad[j], 6);
            }
        }
    }
}
