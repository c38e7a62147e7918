/*
 * Tests post-training and quantization-aware int8 quantization on a two-layer Linear–ReLU–Linear
 * model, using one fixed 4×6 input. Quantized outputs are compared with the float model built from
 * the same seed, within a fraction of that model's largest output magnitude. The tests also check
 * that Save and Load carry quantized and calibrated state into a differently seeded model. The
 * order of calls matters: weights are quantized before activations, and calibration begins before
 * it finishes.
 */
using Axiom.NN;

namespace Axiom.Tests;

public class QuantizationTests
{
    private static readonly QuantScheme PerChannel = QuantScheme.Int8PerChannel(1);
    private static readonly QuantScheme PerTensor = new(8, QuantGranularity.PerTensor);
    private static readonly QuantScheme PerToken = new(8, QuantGranularity.PerToken);
    /// <summary>
    /// The input is deterministic, with values in [-2, 2] from a scaled sine, so every call to Out
    /// sees the same data.
    /// </summary>
    private static readonly Tensor X = Tensor.FromArray(
        [.. Enumerable.Range(0, 24).Select(i => Math.Sin(i * 1.3) * 2)], [4, 6], Dtype.Float32);

    private static Sequential Mlp(int seed = 1)
    {
        // The same seed gives the same float weights, which lets Mlp() and Quantized() be compared
        // output for output.
        using var _ = new RandomStateScope(seed);
        IInitializer bias = Init.Normal(0, 0.1); // nonzero, so the bias path shows in every output
        return new Sequential(new Linear(6, 8, biasInitializer: bias), new ReLU(), new Linear(8, 3, biasInitializer: bias));
    }

    private static Sequential Quantized(int seed = 1)
    {
        Sequential model = Mlp(seed);
        model.QuantizeWeights(PerChannel);
        return model;
    }

    /// <summary>
    /// Only direct Linear children are returned, which here are children 0 and 2.
    /// </summary>
    private static Linear[] Linears(Module model) => [.. model.NamedChildren().Select(c => c.Value).OfType<Linear>()];

    private static double[] Out(Module model) => model.Forward(X).ToArray();

    // Every output within the fraction of the reference's largest magnitude.
    private static void AssertNear(double[] expected, double[] actual, double fraction)
    {
        // For example, a fraction of 0.02 with a largest reference magnitude of 5 allows each
        // output to be off by up to 0.1.
        double bound = fraction * expected.Max(Math.Abs);
        Assert.All(expected.Zip(actual), p => Assert.InRange(Math.Abs(p.First - p.Second), 0, bound));
    }

    private static void WithTempDir(Action<string> body)
    {
        // A fresh temp directory is removed recursively in the finally block, even when the body
        // throws.
        string dir = Directory.CreateTempSubdirectory("axiom-quant-").FullName;
        try
        {
            body(Path.Combine(dir, "model.safetensors"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static Sequential Calibrated()
    {
        Sequential model = Quantized();
        model.BeginActivationCalibration(PerTensor);
        Assert.Equal(Out(Quantized()), Out(model)); // calibrating keeps the weight-only path
        model.FinishActivationCalibration();
        return model;
    }

    [Fact]
    public void WeightQuantizationStaysCloseAndRoundTripsThroughACheckpoint()
    {
        Sequential model = Quantized();
        Assert.All(Linears(model), l => Assert.True(l.IsQuantized));
        // After quantization no weight stays a trainable parameter. Child 2's weight becomes an
        // Int8 buffer stored beside its scale and zero-point buffers.
        Assert.DoesNotContain(model.NamedParameters(), p => p.Key.EndsWith("weight"));
        var buffers = model.NamedBuffers().ToDictionary(b => b.Key, b => b.Value);
        Assert.Equal(Dtype.Int8, buffers["2.weight"].Dtype);
        Assert.Contains("2.weight_scale", buffers.Keys);
        Assert.Contains("2.weight_zero_point", buffers.Keys);
        AssertNear(Out(Mlp()), Out(model), 0.02);

        WithTempDir(path =>
        {
            model.Save(path);
            // A different seed starts from different weights, so exact equality after Load shows
            // the checkpoint overwrote them.
            Sequential loaded = Quantized(seed: 2);
            loaded.Load(path);
            Assert.Equal(Out(model), Out(loaded));
        });
    }

    [Fact]
    public void DynamicActivationQuantizationStaysCloseAndRejectsBadConfigurations()
    {
        foreach (QuantScheme scheme in new[] { PerTensor, PerToken })
        {
            Sequential model = Quantized();
            model.QuantizeActivationsDynamic(scheme);
            Assert.All(Linears(model), l => Assert.True(l.ActivationsQuantized));
            AssertNear(Out(Mlp()), Out(model), 0.03);
            // Dynamic activation quantization cannot be applied twice.
            Assert.Throws<InvalidOperationException>(() => model.QuantizeActivationsDynamic(scheme));
        }

        // It also requires weights to be quantized first, and per-channel granularity is rejected
        // for activations.
        Assert.Throws<InvalidOperationException>(() => Mlp().QuantizeActivationsDynamic(PerTensor));
        Assert.Throws<ArgumentException>(() => Quantized().QuantizeActivationsDynamic(PerChannel));
    }

    [Fact]
    public void CalibrationFreezesAScaleAndSwitchesToTheInt8Path()
    {
        Sequential model = Calibrated();
        // Finishing calibration stores a frozen scale as a buffer on child 0, and the output then
        // differs from the weight-only path.
        Assert.Contains(model.NamedBuffers(), b => b.Key == "0.activation_scale");
        Assert.All(Linears(model), l => Assert.True(l.ActivationsQuantized && !l.CalibratingActivations));
        double[] output = Out(model);
        Assert.NotEqual(Out(Quantized()), output);
        AssertNear(Out(Mlp()), output, 0.03);
        Assert.Throws<InvalidOperationException>(model.FinishActivationCalibration);
    }

    [Fact]
    public void StaticActivationsLoadACalibratedCheckpoint()
    {
        Sequential calibrated = Calibrated();
        WithTempDir(path =>
        {
            calibrated.Save(path);
            Sequential model = Quantized(seed: 2);
            // Static activation quantization is set up before Load. The loaded model then
            // reproduces the calibrated model exactly.
            model.QuantizeActivationsStatic(PerTensor);
            model.Load(path);
            Assert.Equal(Out(calibrated), Out(model));
        });
    }

    [Fact]
    public void QuantizationAwareTrainingFakeQuantizesTrainsAndConverts()
    {
        Sequential model = Mlp();
        model.PrepareQuantizationAwareTraining(PerChannel, PerTensor);
        Tensor output = model.Forward(X);
        // Fake quantization changes the output while gradients still reach every parameter.
        Assert.NotEqual(Out(Mlp()), output.ToArray());
        output.Sum().Backward();
        Assert.All(model.Parameters(), p => Assert.Contains(p.Value.Grad()!.ToArray(), g => g != 0));
        // Preparing for quantization-aware training a second time throws.
        Assert.Throws<InvalidOperationException>(() => model.PrepareQuantizationAwareTraining(PerChannel));

        model.ConvertQuantizationAwareTraining();
        Assert.All(Linears(model), l => Assert.True(l.IsQuantized && l.ActivationsQuantized && !l.QuantizationAware));
        // Converting turns the fake-quantized layers into real int8 ones with quantization-aware
        // mode off.
        AssertNear(output.ToArray(), Out(model), 1e-5); // the fake-quantized pass is the int8 pass
        Assert.Throws<ArgumentException>(
            () => Mlp().PrepareQuantizationAwareTraining(new QuantScheme(4, QuantGranularity.PerChannel, 1), PerTensor));
    }
}
