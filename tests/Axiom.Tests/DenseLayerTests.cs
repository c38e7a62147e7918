/*
 * Exercises the Axiom.NN layers, losses and metrics. Each test builds small tensors with the
 * shared helpers, runs a module or loss, and compares the result with hand-worked numbers or with
 * a second route to the same value. Tests that draw random weights or inputs run inside a
 * RandomStateScope with a fixed seed, so the draws repeat from run to run. The helpers are
 * internal, so other test classes in the same assembly can call them too.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class DenseLayerTests
{
    internal static Tensor F(double[] values, params long[] shape) => Tensor.FromArray(values, shape, Dtype.Float32);

    internal static Tensor Ids(long[] values, params long[] shape) => Tensor.FromArray(values, shape);

    internal static Tensor Random(params long[] shape)
    {
        var random = RandomState.Default;
        // The shape's product gives the element count, for example (2, 4) gives 8 draws from
        // NextUniform(-1, 1). They come from RandomState.Default, so an enclosing RandomStateScope
        // fixes them.
        return F([.. Enumerable.Range(0, (int)shape.Aggregate(1L, (a, b) => a * b)).Select(_ => random.NextUniform(-1, 1))], shape);
    }

    internal static void Close(double[] expected, Tensor actual)
    {
        double[] values = actual.ToArray();
        Assert.Equal(expected.Length, values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            // The tolerance is relative once |expected| passes 1 and absolute below that: expected
            // 0.5 allows 1e-5, and expected 9 allows 9e-5.
            Assert.Equal(expected[i], values[i], 1e-5 * Math.Max(1, Math.Abs(expected[i])));
        }
    }

    internal static void AssertEveryGradient(Module module, params Tensor[] inputs) =>
        Assert.All([.. inputs, .. module.Parameters().Select(p => p.Value)], t => Assert.Contains(t.Grad()!.ToArray(), g => g != 0));

    private static double Scalar(Tensor t) => t.ToScalar<double>();

    [Fact]
    public void MultilayerPerceptronTrainsOnCrossEntropy()
    {
        using var _ = new RandomStateScope(1);
        var mlp = new Sequential(new Linear(4, 8), new ReLU(), new Linear(8, 3));
        // The labels pick class 0 for row 0 and class 2 for row 1, out of the 3 logits the second
        // Linear produces.
        Tensor x = Random(2, 4), labels = Ids([0, 2], 2);
        Tensor logits = mlp.Forward(x);
        Assert.Equal(new Shape(2, 3), logits.Shape);
        Tensor loss = Loss.CrossEntropy(logits, labels);
        loss.Backward();
        // The update runs with grad mode off, so the step itself is not recorded into the graph
        // that the loss was built on.
        using (new NoGradScope())
        {
            foreach (Parameter p in mlp.Parameters())
            {
                Assert.Equal(p.Value.Shape, p.Value.Grad()!.Shape);
                // One plain gradient-descent step with rate 0.1, written into the existing
                // parameter tensor so the next Forward uses the new values.
                p.Value.CopyFromInPlace(p.Value - (p.Value.Grad()! * F([0.1], 1)));
            }
        }

        // A single step on the same batch is expected to lower the cross-entropy.
        Assert.True(Scalar(Loss.CrossEntropy(mlp.Forward(x), labels)) < Scalar(loss));
    }

    [Fact]
    public void DeferredLinearMaterializesOnBuild()
    {
        using var _ = new RandomStateScope(2);
        // Without an input width the layer has no weight yet. Forward throws until Build has seen
        // an input shape.
        var linear = new Linear(outFeatures: 3);
        Assert.Throws<InvalidOperationException>(() => linear.Forward(Random(2, 5)));
        // Build infers 5 input features from (2, 5) and returns the output shape. The weight is
        // then stored as [in, out] = [5, 3].
        Assert.Equal(new Shape(2, 3), linear.Build(new Shape(2, 5)));
        Assert.Equal([5L, 3], linear.NamedParameters().Single(p => p.Key == "weight").Value.Value.Shape);
        Assert.Equal(new Shape(2, 3), linear.Forward(Random(2, 5)).Shape);
        // Once built, the width is fixed, so an input width of 4 is rejected.
        Assert.Throws<ArgumentException>(() => linear.OutputShape(new Shape(2, 4)));
    }

    [Fact]
    public void ActivationsGiveHandValues()
    {
        Tensor x = F([-1, 0, 1], 3);
        Close([0, 0, 1], new ReLU().Forward(x));
        Close([-0.1, 0, 1], new LeakyReLU(0.1).Forward(x));
        // GELU at 1 is 1·Φ(1) ≈ 0.84134475. The tanh approximation gives 0.84119199, which differs
        // from it in the fourth decimal.
        Close([-0.15865525, 0, 0.84134475], new GELU().Forward(x));
        Close([-0.15880801, 0, 0.84119199], new GELU("tanh").Forward(x));
        // SiLU is x·sigmoid(x), so it gives 1 · 0.73105858 at x = 1 and -0.26894142 at x = -1.
        Close([-0.26894142, 0, 0.73105858], new SiLU().Forward(x));
        Close([0.26894142, 0.5, 0.73105858], new Sigmoid().Forward(x));
        Close([-0.76159416, 0, 0.76159416], new Tanh().Forward(x));
    }

    [Fact]
    public void DropoutZeroesAndScalesOnlyWhileTraining()
    {
        using var _ = new RandomStateScope(3);
        Tensor x = F([.. Enumerable.Repeat(1d, 200)], 200);
        double[] dropped = new Dropout(0.5).Forward(x).ToArray();
        // With p = 0.5, kept values are scaled by 1 / (1 - 0.5) = 2, so every output of the
        // all-ones input is 0 or 2.
        Assert.All(dropped, v => Assert.True(v is 0 or 2));
        Assert.Contains(0d, dropped);
        Assert.Contains(2d, dropped);
        // Rate 0, and also grad mode off, both return the very same tensor object instead of a
        // copy.
        Assert.Same(x, new Dropout(0).Forward(x));
        using (new NoGradScope())
        {
            Assert.Same(x, new Dropout(0.5).Forward(x));
        }

        // Each 3x3 map is either all zero or all scaled.
        double[] maps = new Dropout2d(0.5).Forward(F([.. Enumerable.Repeat(1d, 8 * 9)], 2, 4, 3, 3)).ToArray();
        // The (2, 4, 3, 3) input holds 8 maps of 9 values. Assert.Single on the distinct values
        // requires each map to hold one value, and returns it.
        double[] firsts = [.. maps.Chunk(9).Select(map => Assert.Single(map.Distinct()))];
        Assert.Contains(0d, firsts);
        Assert.Contains(2d, firsts);
    }

    [Fact]
    public void ContainersCombineBranchesAndPredictTheirShapes()
    {
        // The input runs from -3 to 2.75 in steps of 0.25, so ReLU, Tanh and Sigmoid all see
        // negative and positive values.
        Tensor x = F([.. Enumerable.Range(0, 24).Select(i => (i - 12) / 4d)], 2, 3, 4);
        (Module Container, Tensor Expected)[] cases =
        [
            (new Residual(new ReLU(), new Tanh()), x.Relu() + x.Tanh()),
            (new Concat(new ReLU(), new Sigmoid()), Tensor.Cat([x.Relu(), x.Sigmoid()], -1)),
            (new Scale(3, new ReLU()), x.Relu() * F([3], 1)),
            (new Flatten(1, -1), F(x.ToArray(), 2, 12)),
        ];
        foreach ((Module container, Tensor expected) in cases)
        {
            Tensor y = container.Forward(x);
            Assert.Equal(expected.Shape, y.Shape);
            // OutputShape must predict the shape that Forward actually produces. For Concat that
            // is (2, 3, 8), from two width-4 branches joined on the last dimension.
            Assert.Equal(y.Shape, container.OutputShape(x.Shape));
            Close(expected.ToArray(), y);
        }
    }

    [Fact]
    public void EmbeddingGathersRowsAndRoutesGradientsToThem()
    {
        using var _ = new RandomStateScope(4);
        var embedding = new Embedding(10, 4);
        Tensor weight = embedding.Parameters().Single().Value;
        long[] ids = [1, 3, 1, 0, 9, 3];
        Tensor y = embedding.Forward(Ids(ids, 2, 3));
        Assert.Equal(new Shape(2, 3, 4), y.Shape);
        // Each output row is the weight row picked by its id. The expected values slice the flat
        // weight 4 values at a time, at offset id · 4.
        Close([.. ids.SelectMany(id => weight.ToArray().Skip((int)id * 4).Take(4))], y);
        y.Sum().Backward();
        // Summing the output makes each picked row's gradient all ones, added once per use. Rows 1
        // and 3 get 2, rows 0 and 9 get 1, and the rest get 0.
        Close([.. Enumerable.Range(0, 10).SelectMany(row => Enumerable.Repeat((double)ids.Count(id => id == row), 4))], weight.Grad()!);
        // Float ids are rejected.
        Assert.Throws<ArgumentException>(() => embedding.Forward(F([1, 2], 2)));
    }

    [Fact]
    public void FeedForwardBlocksKeepWidthAndTrainEveryProjection()
    {
        using var _ = new RandomStateScope(5);
        foreach (Module block in new Module[] { new FeedForward(8, 16), new SwiGLU(8, 16) })
        {
            Tensor y = block.Forward(Random(2, 3, 8));
            Assert.Equal(new Shape(2, 3, 8), y.Shape);
            // Squaring before the sum makes the gradient depend on the output values, so every
            // projection's weights receive a nonzero gradient.
            y.Square().Sum().Backward();
            AssertEveryGradient(block);
        }
    }

    [Fact]
    public void LossesGiveHandValuesAndIgnorePaddedPositions()
    {
        Tensor prediction = F([1, 2, 3], 3), target = F([0, 0, 1], 3);
        // The differences 1, 2, 2 square to 1, 4, 4. Their sum is 9 and their mean is 3.
        Close([3], Loss.MeanSquaredError(prediction, target));
        Close([9], Loss.MeanSquaredError(prediction, target, Reduction.Sum));
        Close([1, 4, 4], Loss.MeanSquaredError(prediction, target, Reduction.None));
        // Equal logits over two classes give a probability of 1/2, so the loss is log 2.
        Close([Math.Log(2)], Loss.CrossEntropy(F([0, 0], 1, 2), Ids([0], 1)));

        Tensor targets = Ids([1, 0], 1, 2), mask = Tensor.FromArray([true, false], [1, 2]);
        // Only position 0 is unmasked, and its logits are 0, 0, giving log 2.
        Close([Math.Log(2)], Loss.MaskedCrossEntropy(F([0, 0, 1, 2], 1, 2, 2), targets, mask));
        // Changing the masked position's logits to 5, -3 leaves the loss at log 2, so masked
        // positions add nothing.
        Close([Math.Log(2)], Loss.MaskedCrossEntropy(F([0, 0, 5, -3], 1, 2, 2), targets, mask));
        // An all-false mask gives 0 rather than dividing by a zero count.
        Close([0], Loss.MaskedCrossEntropy(F([0, 0, 1, 2], 1, 2, 2), targets, Tensor.FromArray([false, false], [1, 2])));

        // The rejected cases are 3-D logits for plain CrossEntropy, float labels, 2-D logits for
        // the masked form, and a float mask.
        Assert.Throws<ArgumentException>(() => Loss.CrossEntropy(F([0, 0], 1, 1, 2), Ids([0], 1)));
        Assert.Throws<ArgumentException>(() => Loss.CrossEntropy(F([0, 0], 1, 2), F([0], 1)));
        Assert.Throws<ArgumentException>(() => Loss.MaskedCrossEntropy(F([0, 0], 1, 2), targets, mask));
        Assert.Throws<ArgumentException>(() => Loss.MaskedCrossEntropy(F([0, 0, 1, 2], 1, 2, 2), targets, F([1, 0], 1, 2)));
    }

    [Fact]
    public void GanLossesGiveHandValuesUnderBothObjectives()
    {
        Tensor[] real = [F([2, 0], 2)], fake = [F([0.5, -1], 2)];
        // 1.625 is mean((real - 1)²) + mean(fake²) = (1 + 1)/2 + (0.25 + 1)/2.
        Close([1.625], GanLoss.Discriminator(real, fake));
        // 1.25 is mean(relu(1 - real)) + mean(relu(1 + fake)) = (0 + 1)/2 + (1.5 + 0)/2.
        Close([1.25], GanLoss.Discriminator(real, fake, AdversarialObjective.Hinge));
        // 2.125 is mean((fake - 1)²) = (0.25 + 4)/2. Under hinge the value is -mean(fake) = 0.25.
        Close([2.125], GanLoss.Generator(fake));
        Close([0.25], GanLoss.Generator(fake, AdversarialObjective.Hinge));
        // The per-map mean absolute differences are 1.5 for [1, 2] against [0, 4] and 0.5 for [0]
        // against [0.5]. Their average is 1.
        Close([1], GanLoss.FeatureMatching([[F([1, 2], 2), F([0], 1)]], [[F([0, 4], 2), F([0.5], 1)]]));

        // Empty lists of outputs or features are rejected.
        Assert.Throws<ArgumentException>(() => GanLoss.Discriminator([], []));
        Assert.Throws<ArgumentException>(() => GanLoss.Generator([]));
        Assert.Throws<ArgumentException>(() => GanLoss.FeatureMatching([], []));
    }

    [Fact]
    public void MetricsGiveHandFractions()
    {
        Tensor labels = Ids([0, 1, 1, 1], 4);
        // The row argmaxes are 0, 1, 0, 1 against labels 0, 1, 1, 1, so 3 of 4 match.
        Assert.Equal(0.75, Metric.Accuracy(F([2, 1, 0, 3, 1, 0, 0, 1], 4, 2), labels));
        // An integer input is taken as class ids directly, with no argmax, and gives the same
        // 0.75.
        Assert.Equal(0.75, Metric.Accuracy(Ids([0, 1, 0, 1], 4), labels));

        Tensor predicted = Ids([1, 2, 3], 1, 3), target = Ids([1, 0, 0], 1, 3);
        // Only the first two positions count: 1 matches 1 and 2 does not match 0, giving 0.5.
        Assert.Equal(0.5, Metric.MaskedAccuracy(predicted, target, Tensor.FromArray([true, true, false], [1, 3])));
        // With nothing unmasked the accuracy is 0 rather than NaN.
        Assert.Equal(0.0, Metric.MaskedAccuracy(predicted, target, Tensor.FromArray([false, false, false], [1, 3])));
    }
}
