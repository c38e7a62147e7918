/*
 * Exercises the convolution, pooling and normalization layers as modules. Tests compare predicted
 * output shapes with real forward passes, check hand-computed values and constructor validation,
 * and confirm that gradients reach every parameter. They also cover BatchNorm's switch between
 * batch and running statistics. Helpers such as Random, Close, Ids and AssertEveryGradient come
 * from DenseLayerTests through the static import.
 */
using Axiom.NN;
using static Axiom.Tests.DenseLayerTests;

namespace Axiom.Tests;

public class ConvNormLayerTests
{
    [Fact]
    public void ConvLayersPredictTheirShapesAndPassGradients()
    {
        using var _ = new RandomStateScope(1);
        (Module Layer, long[] Input, long[] Output)[] cases =
        [
            (new Conv1d(4, 6, 3, stride: 2, padding: 1, dilation: 2, groups: 2), [2, 4, 9], [2, 6, 4]),
            (new Conv2d(4, 6, 3, stride: 2, padding: 1, groups: 2), [2, 4, 7, 7], [2, 6, 4, 4]),
            (new Conv2d(2, 3, (2, 3), stride: (2, 1), padding: (1, 0), dilation: (1, 2)), [1, 2, 5, 6], [1, 3, 3, 2]),
            (new ConvTranspose1d(4, 2, 3, stride: 2, padding: 1, outputPadding: 1), [1, 4, 5], [1, 2, 10]),
            (new ConvTranspose2d(2, 4, 3, stride: 2, padding: 1, outputPadding: 1, groups: 2), [1, 2, 3, 3], [1, 4, 6, 6]),
        ];
        // Sizes follow out = floor((L + 2p - d(k - 1) - 1) / s) + 1, e.g. (9 + 2 - 4 - 1) / 2 + 1
        // = 4 for the first case. Transposed layers follow out = (L - 1)s - 2p + d(k - 1) +
        // outputPadding + 1, e.g. (5 - 1)·2 - 2 + 2 + 1 + 1 = 10.
        foreach ((Module layer, long[] input, long[] output) in cases)
        {
            Tensor x = Random(input);
            x.RequiresGrad = true;
            Tensor y = layer.Forward(x);
            Assert.Equal(new Shape(output), y.Shape);
            Assert.Equal(y.Shape, layer.OutputShape(x.Shape));
            // Squaring makes the upstream gradient depend on the outputs rather than being all
            // ones.
            y.Square().Sum().Backward();
            AssertEveryGradient(layer, x);
        }
    }

    [Fact]
    public void Conv2dWithHandSetWeightsGivesHandValues()
    {
        var conv = new Conv2d(1, 1, 2);
        // Parameters() lists the weight before the bias.
        conv.Parameters()[0].Value.CopyFromInPlace(F([1, 2, 3, 4], 1, 1, 2, 2));
        conv.Parameters()[1].Value.CopyFromInPlace(F([1], 1));
        // First window: 1·1 + 2·2 + 4·3 + 5·4 + 1 = 38; each step right adds 10 and each step down
        // adds 30.
        Close([38, 48, 68, 78], conv.Forward(F([1, 2, 3, 4, 5, 6, 7, 8, 9], 1, 1, 3, 3)));
    }

    [Fact]
    public void ConvConstructorsRejectInvalidArguments()
    {
        // Group counts must divide the channel counts: 3 inputs, 3 outputs and 6 inputs fail
        // against 2, 2 and 4 groups.
        Assert.Throws<ArgumentException>(() => new Conv1d(3, 4, 2, groups: 2));
        Assert.Throws<ArgumentException>(() => new Conv2d(4, 3, 2, groups: 2));
        Assert.Throws<ArgumentException>(() => new ConvTranspose2d(6, 4, 2, groups: 4));
        // outputPadding equal to the stride is rejected, as is outputPadding 1 when stride and
        // dilation keep their defaults.
        Assert.Throws<ArgumentException>(() => new ConvTranspose1d(2, 2, 3, stride: 2, outputPadding: 2));
        Assert.Throws<ArgumentException>(() => new ConvTranspose2d(2, 2, 3, outputPadding: 1));
    }

    [Fact]
    public void MaxPool2dTakesWindowMaximaAndRoutesGradientsToThem()
    {
        // x[r, c] = 6r + c; 3x3 windows, stride 2, padding 1, ceil mode: rows {0, 1}, {1..3}, {3..5}, {5}, so maxima at 1, 3, 5, 5.
        var pool = new MaxPool2d(3, stride: 2, padding: 1, ceilMode: true);
        Tensor x = F([.. Enumerable.Range(0, 36).Select(i => (double)i)], 1, 1, 6, 6);
        x.RequiresGrad = true;
        Tensor y = pool.Forward(x);
        Assert.Equal(new Shape(1, 1, 4, 4), y.Shape);
        Assert.Equal(y.Shape, pool.OutputShape(x.Shape));
        int[] maxima = [1, 3, 5, 5];
        // Output (i, j) is x at row maxima[i] and column maxima[j], e.g. y[0, 0] = 6·1 + 1 = 7.
        Close([.. maxima.SelectMany(r => maxima.Select(c => 6d * r + c))], y);
        y.Sum().Backward();
        int Hits(int i) => maxima.Count(m => m == i);
        // Summing sends gradient 1 to each window's maximum, so x[r, c] collects Hits(r)·Hits(c).
        // For example, x[5, 5] wins 2·2 = 4 windows, and cells that win none get 0.
        Close([.. Enumerable.Range(0, 36).Select(i => (double)Hits(i / 6) * Hits(i % 6))], x.Grad()!);
    }

    [Fact]
    public void SmallConvolutionalNetworkTrains()
    {
        using var _ = new RandomStateScope(2);
        // Pooling halves 8x8 to 4x4, so Flatten yields 4·4·4 = 64 features, the width the last
        // Linear takes.
        var cnn = new Sequential(new Conv2d(1, 4, 3, padding: 1), new BatchNorm2d(4), new ReLU(), new MaxPool2d(2), new Flatten(), new Linear(64, 3));
        Tensor logits = cnn.Forward(Random(2, 1, 8, 8));
        Assert.Equal(new Shape(2, 3), logits.Shape);
        Loss.CrossEntropy(logits, Ids([0, 2], 2)).Backward();
        // One backward pass must give every parameter, BatchNorm's included, a gradient shaped
        // like itself.
        Assert.All(cnn.Parameters(), p => Assert.Equal(p.Value.Shape, p.Value.Grad()!.Shape));
    }

    [Fact]
    public void LayerNormAndRmsNormNormalizeTrailingRows()
    {
        var norm = new LayerNorm([4L], Dtype.Default);
        Tensor x = F([1, 2, 3, 6, -2, 0, 0, 2], 2, 4);
        Tensor y = norm.Forward(x);
        // Each row ends with mean 0 and mean square 1; the looser 1e-4 allows for the 1e-5 added
        // to the variance.
        foreach (double[] row in y.ToArray().Chunk(4))
        {
            Assert.Equal(0, row.Average(), 1e-6);
            Assert.Equal(1, row.Average(v => v * v), 1e-4);
        }

        (y * F([1, 2, 3, 4], 4)).Sum().Backward();
        Assert.Equal(["weight", "bias"], norm.NamedParameters().Where(p => p.Value.Value.Grad() is not null).Select(p => p.Key));

        // RMSNorm divides by the root mean square without subtracting the mean: (1 + 9 + 25 + 25)
        // / 4 = 15.
        Close([1 / Math.Sqrt(15 + 1e-5), 3 / Math.Sqrt(15 + 1e-5), 5 / Math.Sqrt(15 + 1e-5), -5 / Math.Sqrt(15 + 1e-5)], new RMSNorm(4).Forward(F([1, 3, 5, -5], 1, 4)));
        // A norm built for 4 trailing values rejects 3, in Forward and in OutputShape alike.
        Assert.Throws<ArgumentException>(() => norm.Forward(F([1, 2, 3], 1, 3)));
        Assert.Throws<ArgumentException>(() => new RMSNorm(4).OutputShape(new Shape(2, 3)));
    }

    [Fact]
    public void BatchNormUsesBatchStatisticsWhileTrainingAndRunningOnesAfter()
    {
        using var _ = new RandomStateScope(3);
        (BatchNorm Norm, long[] Shape)[] cases = [(new BatchNorm1d(2), [4, 2]), (new BatchNorm1d(2), [2, 2, 3]), (new BatchNorm2d(2), [2, 2, 2, 2])];
        foreach ((BatchNorm norm, long[] shape) in cases)
        {
            Tensor x = Random(shape);
            double[] values = x.ToArray();
            // Channel is dimension 1, so flat index i lies in channel (i / inner) % 2, where inner
            // is the product of the later dimensions. For [2, 2, 3], index 7 gives 7 / 3 = 2, so
            // channel 0.
            long inner = shape.Skip(2).Aggregate(1L, (a, b) => a * b);
            int Channel(int i) => (int)(i / inner % 2);
            double[][] perChannel = [.. Enumerable.Range(0, 2).Select(c => values.Where((_, i) => Channel(i) == c).ToArray())];
            double[] mean = [.. perChannel.Select(v => v.Average())];
            // Training-mode normalization uses this biased variance, divided by the count.
            double[] variance = [.. perChannel.Select((v, c) => v.Sum(e => (e - mean[c]) * (e - mean[c])) / v.Length)];
            int n = perChannel[0].Length;

            Close([.. values.Select((v, i) => (v - mean[Channel(i)]) / Math.Sqrt(variance[Channel(i)] + 1e-5))], norm.Forward(x));
            // Running values start at mean 0 and variance 1 and move 10% toward the batch. The
            // variance update uses the unbiased v·n/(n - 1), with n = 4 for [4, 2].
            double[] runningMean = [.. mean.Select(m => 0.1 * m)];
            double[] runningVar = [.. variance.Select(v => 0.9 + (0.1 * v * n / (n - 1)))];
            Close(runningMean, norm.RunningMean);
            Close(runningVar, norm.RunningVar);

            // With recording off, BatchNorm normalizes by the running statistics and, as the
            // checks after show, leaves them unchanged.
            using (new NoGradScope())
            {
                Close([.. values.Select((v, i) => (v - runningMean[Channel(i)]) / Math.Sqrt(runningVar[Channel(i)] + 1e-5))], norm.Forward(x));
            }

            Close(runningMean, norm.RunningMean);
            Close(runningVar, norm.RunningVar);
        }

        // Rejected: 4-D input to BatchNorm1d, 3 channels for a 2-channel BatchNorm2d, and 3
        // features in BatchNorm1d's OutputShape.
        Assert.Throws<ArgumentException>(() => new BatchNorm1d(2).Forward(Random(1, 2, 2, 2)));
        Assert.Throws<ArgumentException>(() => new BatchNorm2d(2).Forward(Random(1, 3, 2, 2)));
        Assert.Throws<ArgumentException>(() => new BatchNorm1d(2).OutputShape(new Shape(4, 3)));
    }
}
