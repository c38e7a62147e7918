using System;
using System.Collections.Generic;
using Axiom.Core;
using Axiom.Memory;

namespace Axiom.NN;

/// <summary>
/// Fully connected layer: <c>y = x · W + b</c>, applied over the trailing axis of the input.
/// </summary>
/// <remarks>
/// The weight is laid out <c>[inFeatures, outFeatures]</c> — the transpose of PyTorch's
/// <c>[outFeatures, inFeatures]</c> — so the forward pass is a single matrix multiply with no
/// transpose. Numeric parity with a reference port is established once per layer family
/// against PyTorch; see <c>docs/architecture/parity-testing.md</c>.
/// </remarks>
/// <example>
/// <code>
/// using var layer = new Linear(inFeatures: 784, outFeatures: 128, device: Device.Cpu());
/// using Tensor hidden = layer.Forward(Tensor.FromArray(batchOfImages, device: Device.Cpu()));
/// </code>
/// </example>
public sealed class Linear : Module
{
    private readonly int outFeatures;
    private readonly Dtype dtype;
    private readonly Device? device;
    private readonly IInitializer weightInitializer;
    private readonly IInitializer? biasInitializer;
    /// <summary>
    /// Null both while a deferred layer is unbuilt and after Quantize, so IsMaterialized also
    /// checks quantizedWeight.
    /// </summary>
    private Parameter? weight;
    private Parameter? bias;

    // Quantized kernel state: int8 weight values with per-output-channel scales, held as
    // non-trainable Buffers (quantization is post-training — only float parameters train,
    // and checkpoints travel them as owned Float32 tensors). While quantized the layer has
    // no float weight at all — the memory savings are the point. Scheme is per-layer shape
    // metadata, not a per-step input, so a plain field suffices.
    private Tensor? quantizedWeight;
    /// <summary>
    /// Scale and zero point are assigned together with quantizedWeight in Quantize. The forward
    /// paths rely on that when they dereference them with the null-forgiving operator.
    /// </summary>
    private Tensor? weightScale;
    private Tensor? weightZeroPoint;
    /// <summary>
    /// Meaningful only while quantizedWeight is set; otherwise it holds the default value.
    /// </summary>
    private QuantScheme quantScheme;

    // Quantized activation input path, orthogonal to weight quantization. Exactly one source
    // once set: a dynamic scheme (scale from each batch, per token), a calibrated per-tensor
    // buffer, or — while the observer is open — nothing, so the forward pass records.
    private QuantScheme? activationScheme;
    /// <summary>
    /// True only through QuantizeActivationsDynamic; when false, the scale comes from the
    /// activationScale buffer.
    /// </summary>
    private bool activationDynamic;
    private Tensor? activationScale;
    /// <summary>
    /// Non-null from BeginActivationCalibration until FinishActivationCalibration. While it is set,
    /// the forward pass keeps the weight-only path even though activationScheme is already set.
    /// </summary>
    private ActivationObserver? observer;

    // Quantization-aware training state: when enabled the layer keeps its float weight and
    // bias trainable and runs the fake-quantized forward path; convert later ships it.
    private bool qatEnabled;
    /// <summary>
    /// Read only while qatEnabled is true; it is left stale after conversion.
    /// </summary>
    private QuantScheme qatWeightScheme;
    private QuantScheme? qatActivationScheme;

    /// <summary>
    /// Initializes a new instance of the <see cref="Linear"/> class with an eagerly materialized weight.
    /// </summary>
    /// <param name="inFeatures">The size of the trailing dimension each element has on the way in.</param>
    /// <param name="outFeatures">The size of the trailing dimension each element has on the way out.</param>
    /// <param name="bias">Whether to add a learned per-output bias after the multiply.</param>
    /// <param name="device">The device to place the parameters on, or <see langword="null"/> for the current default.</param>
    /// <param name="weightInitializer">The weight initializer, or <see langword="null"/> for Kaiming uniform with the LeCun gain.</param>
    /// <param name="biasInitializer">The bias initializer, or <see langword="null"/> for zeros. Unused when <paramref name="bias"/> is <see langword="false"/>.</param>
    public Linear(
        int inFeatures,
        int outFeatures,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
        : this(inFeatures, outFeatures, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Linear"/> class with an explicit dtype and an eagerly materialized weight.
    /// </summary>
    /// <param name="inFeatures">The size of the trailing dimension each element has on the way in.</param>
    /// <param name="outFeatures">The size of the trailing dimension each element has on the way out.</param>
    /// <param name="dtype">The dtype of both parameters; <see cref="Dtype.Default"/> for the default floating type.</param>
    /// <param name="bias">Whether to add a learned per-output bias after the multiply.</param>
    /// <param name="device">The device to place the parameters on, or <see langword="null"/> for the current default.</param>
    /// <param name="weightInitializer">The weight initializer, or <see langword="null"/> for Kaiming uniform with the LeCun gain.</param>
    /// <param name="biasInitializer">The bias initializer, or <see langword="null"/> for zeros. Unused when <paramref name="bias"/> is <see langword="false"/>.</param>
    public Linear(
        int inFeatures,
        int outFeatures,
        Dtype dtype,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
        : this(outFeatures, dtype, bias, device, weightInitializer, biasInitializer)
    {
        // The chained constructor has already validated outFeatures. Here inFeatures must be
        // positive before the parameters are created.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inFeatures);
        Materialize(inFeatures);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Linear"/> class whose in-features dimension is
    /// resolved at <see cref="Build(Shape)"/> time from the shape it is fed.
    /// </summary>
    /// <param name="outFeatures">The size of the trailing dimension each element has on the way out.</param>
    /// <param name="bias">Whether to add a learned per-output bias after the multiply.</param>
    /// <param name="device">The device the parameters are placed on once built, or <see langword="null"/> for the current default.</param>
    /// <param name="weightInitializer">The weight initializer, or <see langword="null"/> for Kaiming uniform with the LeCun gain.</param>
    /// <param name="biasInitializer">The bias initializer, or <see langword="null"/> for zeros. Unused when <paramref name="bias"/> is <see langword="false"/>.</param>
    public Linear(
        int outFeatures,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
        : this(outFeatures, Dtype.Default, bias, device, weightInitializer, biasInitializer)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Linear"/> class whose in-features dimension is
    /// resolved at <see cref="Build(Shape)"/> time from the shape it is fed.
    /// </summary>
    /// <param name="outFeatures">The size of the trailing dimension each element has on the way out.</param>
    /// <param name="dtype">The dtype of the parameters once built; <see cref="Dtype.Default"/> for the default floating type.</param>
    /// <param name="bias">Whether to add a learned per-output bias after the multiply.</param>
    /// <param name="device">The device the parameters are placed on once built, or <see langword="null"/> for the current default.</param>
    /// <param name="weightInitializer">The weight initializer, or <see langword="null"/> for Kaiming uniform with the LeCun gain.</param>
    /// <param name="biasInitializer">The bias initializer, or <see langword="null"/> for zeros. Unused when <paramref name="bias"/> is <see langword="false"/>.</param>
    public Linear(
        int outFeatures,
        Dtype dtype,
        bool bias = true,
        Device? device = null,
        IInitializer? weightInitializer = null,
        IInitializer? biasInitializer = null)
    {
        // A deferred layer leaves InFeatures at 0, which OutputShape reads as "not yet known".
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outFeatures);
        this.outFeatures = outFeatures;
        this.dtype = dtype;
        this.device = device;
        this.weightInitializer = weightInitializer ?? Init.KaimingUniform();
        // A null biasInitializer is the only record of "no bias", and HasBias reads it. A caller's
        // bias initializer is therefore dropped when bias is false.
        this.biasInitializer = bias ? (biasInitializer ?? Init.Zeros) : null;
    }

    /// <summary>
    /// Gets the size of the trailing dimension the parameters are materialized for, or <c>0</c> while
    /// a deferred layer has yet to be built.
    /// </summary>
    public int InFeatures { get; private set; }

    /// <summary>Gets the size of the trailing dimension on the way out.</summary>
    public int OutFeatures => outFeatures;

    internal Dtype Dtype => dtype;

    /// <summary>Gets a value indicating whether this layer carries a learned per-output bias.</summary>
    public bool HasBias => biasInitializer is not null;

    /// <summary>Gets a value indicating whether the parameters already exist on a device.</summary>
    /// <remarks>
    /// Always <see langword="true"/> for a layer built with <see cref="Linear(int,int,bool,Device?,IInitializer?,IInitializer?)"/>;
    /// <see langword="false"/> for a deferred layer until the first <see cref="Build(Shape)"/> call
    /// materializes it from the shape it is fed.
    /// </remarks>
    public bool IsMaterialized => weight is not null || quantizedWeight is not null;

    /// <summary>
    /// Gets a value indicating whether the weight has been quantized: it is held as int8 values with
    /// per-output-channel scales rather than as a float parameter.
    /// </summary>
    public bool IsQuantized => quantizedWeight is not null;

    /// <summary>
    /// Gets a value indicating whether the forward pass uses the int8 x int8 activation path —
    /// activations quantized on the way in, so both matmul operands are int8 (Burn's constraint).
    /// </summary>
    public bool ActivationsQuantized => activationScheme is not null && observer is null;

    /// <summary>Gets a value indicating whether a calibration pass is open and samples still flow in.</summary>
    public bool CalibratingActivations => observer is not null;

    /// <summary>
    /// Gets a value indicating whether quantization-aware training is active: the forward pass
    /// fake-quantizes with a straight-through gradient and the float parameters keep training.
    /// </summary>
    public bool QuantizationAware => qatEnabled;

    /// <inheritdoc />
    /// <remarks>
    /// Applies <c>input · weight + bias</c>, broadcasting the 2-D weight over any leading
    /// dimensions of the input. While quantized the weight path dequantizes the 8-bit values
    /// with their per-channel scales before the multiply, and bias stays float32.
    /// </remarks>
    public override Tensor Forward(Tensor input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Checked first. QAT and a quantized weight never coexist, because Quantize throws during
        // QAT and PrepareQuantizationAwareTraining throws once the layer is quantized.
        if (qatEnabled)
        {
            return QuantizationAwareForward(input);
        }

        if (quantizedWeight is not null)
        {
            // An open observer wins over the configured scheme, so calibration passes return
            // full-precision outputs.
            if (activationScheme is not null && observer is null)
            {
                // Int8 x int8 integer matmul: quantize the input per its scheme (static scale,
                // dynamic scale from the batch, or per token), then run the quantized matmul.
                return QuantizedActivationForward(input);
            }

            // Weight-only path, with an open calibration pass observing the float input first.
            observer?.Observe(input);
            // The weight is dequantized on every call rather than cached, so only the int8 values
            // stay resident between calls.
            Tensor weightF32 = QuantizedTensor.Dequantize(
                quantizedWeight, weightScale!, weightZeroPoint!, quantScheme);
            Tensor inputMul = input.Matmul(weightF32);
            return bias is not null ? inputMul + bias.Value : inputMul;
        }

        // Reached only by a deferred layer that has never been built or loaded.
        if (weight is null)
        {
            throw new InvalidOperationException(
                "This Linear was constructed with deferred in-features; call "
                + "Build(inputShape) or construct it with inFeatures before a forward pass.");
        }

        Tensor matmul = input.Matmul(weight.Value);
        return bias is not null ? matmul + bias.Value : matmul;
    }

    /// <summary>
    /// Post-training quantizes the weight to 8-bit signed integers in place, dropping the float
    /// weight in exchange for roughly a 4x smaller resident footprint. The bias stays float32
    /// and forward dequantizes the weight before each multiply.
    /// </summary>
    /// <param name="scheme">The quantization scheme, for example per-channel along the output axis via <see cref="QuantScheme.Int8PerChannel(int)"/>.</param>
    /// <remarks>
    /// Inference-only: the quantized weight is not trainable, and disposing the layer releases
    /// the quantized buffers. A checkpoint saved from a quantized layer holds the int8 values
    /// and scales, and <c>Module.Load</c> on a layer quantized the same way round-trips losslessly.
    /// </remarks>
    public void Quantize(QuantScheme scheme)
    {
        // A second call returns silently even with a different scheme; the first scheme stays in
        // force.
        if (quantizedWeight is not null)
        {
            return;
        }

        if (qatEnabled)
        {
            throw new InvalidOperationException(
                "This Linear is in quantization-aware training; call ConvertQuantizationAwareTraining to quantize it.");
        }

        if (weight is null)
        {
            throw new InvalidOperationException(
                "This Linear has a deferred weight; call Build(inputShape) before quantizing it.");
        }

        // Quantization runs before anything is deregistered, so if it throws the float weight is
        // still registered.
        QuantizedTensor q = QuantizedTensor.Quantize(weight.Value, scheme);
        // The float parameter is removed before the int8 buffer takes the same "weight" name,
        // keeping the checkpoint key unchanged.
        Parameter floatWeight = DeregisterParameter("weight");
        quantizedWeight = RegisterBuffer("weight", q.Values);
        weightScale = RegisterBuffer("weight_scale", q.Scales);
        weightZeroPoint = RegisterBuffer("weight_zero_point", q.ZeroPoints);
        quantScheme = scheme;
        weight = null;
        // Disposed only after the field and the registration no longer refer to it.
        floatWeight.Dispose(); // the float weight is gone; the quantized buffers replace it
    }

    /// <summary>
    /// Enables int8 x int8 quantized inference with dynamically computed activation scales:
    /// each forward quantizes the incoming activations with a fresh scale derived from the
    /// batch. Requires a prior int8 weight quantization — Burn's constraint for integer matmul.
    /// </summary>
    /// <param name="scheme">An int8 scheme, per tensor or per token.</param>
    public override void QuantizeActivationsDynamic(QuantScheme scheme)
    {
        // The order of checks is fixed: the weight must be int8 first, then the scheme must be
        // valid, then no mode may be set yet.
        RequireInt8Weight();
        RequireActivationScheme(scheme, allowPerToken: true);
        // Any earlier activation mode blocks this one, including a finished calibration, because
        // activationScheme stays set.
        RequireActivationsNotConfigured();
        activationScheme = scheme;
        activationDynamic = true;
    }

    /// <summary>
    /// Opens a calibration pass: each forward observes its input (a device-local min/max
    /// reduction) and merges the running ranges, while the returned path stays full
    /// precision — same outputs as before calibration. Calibration data is the consumer's
    /// responsibility, not the library's.
    /// </summary>
    /// <param name="scheme">An int8 per-tensor scheme.</param>
    public override void BeginActivationCalibration(QuantScheme scheme)
    {
        RequireInt8Weight();
        RequireActivationScheme(scheme, allowPerToken: false);
        RequireActivationsNotConfigured();
        // The scheme is recorded now, but ActivationsQuantized stays false until Finish clears the
        // observer.
        observer = new ActivationObserver(scheme);
        activationScheme = scheme;
        activationDynamic = false;
    }

    /// <summary>
    /// Freezes the calibration observer into a constant activation scale (a device buffer
    /// recorded as layer state, so it round-trips and resumes through graphs).
    /// </summary>
    /// <exception cref="InvalidOperationException">No calibration pass is open.</exception>
    public override void FinishActivationCalibration()
    {
        if (observer is null)
        {
            throw new InvalidOperationException(
                "No activation calibration pass is open; call BeginActivationCalibration first.");
        }

        // Freezing happens before the observer is dropped, because the scale is derived from the
        // observer's accumulated range.
        Tensor frozen = observer.FreezeScale();
        // the buffer must outlive the calibration scope that owned the observer's range
        DisposeScope.Current?.Detach(frozen.Handle);
        activationScale = RegisterBuffer("activation_scale", frozen);
        // Clearing the observer switches Forward to the int8 x int8 path.
        observer = null;
    }

    /// <summary>
    /// Enables int8 x int8 quantized inference with a constant per-tensor activation scale,
    /// held as a layer buffer.
    /// </summary>
    /// <param name="scheme">An int8 per-tensor scheme.</param>
    public override void QuantizeActivationsStatic(QuantScheme scheme)
    {
        RequireInt8Weight();
        RequireActivationScheme(scheme, allowPerToken: false);
        RequireActivationsNotConfigured();
        // Placeholder scale.
        Tensor placeholder = Tensor.Zeros([1], dtype, device);
        DisposeScope.Current?.Detach(placeholder.Handle);
        activationScale = RegisterBuffer("activation_scale", placeholder);
        activationScheme = scheme;
        activationDynamic = false;
    }

    /// <inheritdoc />
    /// <remarks>
    /// While training-aware the forward pass runs on the float parameters with fake
    /// quantization; <see cref="Linear.Quantize"/> after conversion reuses the very weight
    /// scheme, so the exported layer reproduces the final pass's weight quantization exactly.
    /// </remarks>
    /// <param name="weightScheme">An int8 per-channel scheme along the output axis, as for <see cref="Linear.Quantize"/>.</param>
    /// <param name="activationScheme">Per-tensor or per-token to fake-quantize activations on the way in too, or <see langword="null"/> for weight-only fake quantization.</param>
    public override void PrepareQuantizationAwareTraining(
        QuantScheme weightScheme, QuantScheme? activationScheme = null)
    {
        if (qatEnabled)
        {
            throw new InvalidOperationException(
                "This Linear is already in quantization-aware training.");
        }

        if (quantizedWeight is not null)
        {
            throw new InvalidOperationException(
                "This Linear is already quantized; prepare quantization-aware training before quantizing.");
        }

        if (weight is null)
        {
            throw new InvalidOperationException(
                "This Linear has a deferred weight; call Build(inputShape) "
                + "before preparing quantization-aware training.");
        }

        if (activationScheme is not null)
        {
            RequireActivationScheme(activationScheme.Value, allowPerToken: true);

            // The fake path mirrors the int8 matmul path, and integer matmul needs an
            // int8 weight — exactly what ConvertQuantizationAwareTraining produces.
            if (weightScheme.Bits != 8)
            {
                throw new ArgumentException(
                    "Activation fake quantization pairs with the int8 export path and requires an "
                    + $"int8 weight scheme, got {weightScheme.Bits}-bit.",
                    nameof(weightScheme));
            }
        }

        qatWeightScheme = weightScheme;
        qatActivationScheme = activationScheme;
        qatEnabled = true;
    }

    /// <inheritdoc />
    public override void ConvertQuantizationAwareTraining()
    {
        if (!qatEnabled)
        {
            return;
        }

        // The schemes are copied before the QAT state is cleared, since they are needed after it.
        QuantScheme weightScheme = qatWeightScheme;
        QuantScheme? activationScheme = qatActivationScheme;
        // Must be cleared before Quantize, which throws while quantization-aware training is
        // enabled.
        qatEnabled = false;
        qatActivationScheme = null;

        Quantize(weightScheme);
        if (activationScheme is not null)
        {
            // The converted activation path is always dynamic, never calibrated or static.
            QuantizeActivationsDynamic(activationScheme.Value);
        }
    }

    /// <summary>
    /// Forward pass while in quantization-aware training: fake-quantize the activations
    /// (straight-through) when a scheme is configured, fake-quantize the weight, and run
    /// the ordinary float multiply-add so gradients reach both parameters.
    /// </summary>
    private Tensor QuantizationAwareForward(Tensor input)
    {
        Tensor trainInput = qatActivationScheme is null
            ? input
            : FakeQuant.Activation(input, qatActivationScheme.Value);
        // The weight is non-null here: preparation requires it, and Quantize cannot run while QAT
        // is enabled.
        Tensor weightF32 = FakeQuant.Weight(weight!.Value, qatWeightScheme);
        Tensor matmul = trainInput.Matmul(weightF32);
        return bias is not null ? matmul + bias.Value : matmul;
    }

    /// <summary>Quantizes the input per the configured activation scheme and runs the matmul.</summary>
    private Tensor QuantizedActivationForward(Tensor input)
    {
        QuantScheme scheme = activationScheme!.Value;
        // The dynamic mode derives a scale from each batch. The static and calibrated modes reuse
        // the one stored buffer.
        Tensor scale = activationDynamic
            ? QuantizedTensor.ActivationScale(input, scheme)
            : activationScale!;

        using Tensor quantized = QuantizedTensor.QuantizeActivation(input, scale, scheme);
        Tensor output = QuantizedTensor.QuantizedMatmul(quantized, scale, quantizedWeight!, weightScale!, weightZeroPoint!);
        return bias is not null ? output + bias.Value : output;
    }

    private void RequireInt8Weight()
    {
        if (quantizedWeight is null)
        {
            throw new InvalidOperationException(
                "Activation quantization requires an int8-quantized weight; call "
                + "Quantize with an int8 scheme first.");
        }

        // Quantize accepts any bit width, so the width is checked again here.
        if (quantScheme.Bits != 8)
        {
            throw new InvalidOperationException(
                $"The int8 x int8 activation path requires an int8 weight, but the weight is {quantScheme.Bits}-bit.");
        }
    }

    private void RequireActivationsNotConfigured()
    {
        if (activationScheme is not null)
        {
            throw new InvalidOperationException(
                "Activation quantization is already configured on this layer.");
        }
    }

    private static void RequireActivationScheme(QuantScheme scheme, bool allowPerToken)
    {
        if (scheme.Bits != 8)
        {
            throw new ArgumentException(
                $"Activation quantization requires an int8 scheme, got {scheme.Bits}-bit.",
                nameof(scheme));
        }

        // The static and calibrated modes pass allowPerToken false, so they accept per-tensor
        // only.
        bool perTensor = scheme.Granularity == QuantGranularity.PerTensor;
        bool perToken = allowPerToken && scheme.Granularity == QuantGranularity.PerToken;
        if (!perTensor && !perToken)
        {
            string allowed = allowPerToken ? "per-tensor or per-token" : "per-tensor";
            throw new ArgumentException(
                $"This activation quantization mode requires a {allowed} scheme, got {scheme.Granularity}.",
                nameof(scheme));
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// A pure shape-transformer, predicted exactly: replaces the trailing dimension with the
    /// configured <see cref="OutFeatures"/> while preserving leading dimensions and rank. Raises
    /// when the input's trailing dimension does not match the configured in-features, so a
    /// wiring mistake surfaces here rather than as an error mid-forward pass.
    /// </remarks>
    public override Shape OutputShape(Shape inputShape)
    {
        if (inputShape.Rank < 1)
        {
            throw new ArgumentException(
                "Linear requires an input of rank at least one.", nameof(inputShape));
        }

        // InFeatures of 0 marks an unbuilt deferred layer, and the check is skipped. Example: [32,
        // 10, 784] with InFeatures 784 and outFeatures 128 gives [32, 10, 128].
        if (InFeatures != 0 && inputShape[inputShape.Count - 1] != InFeatures)
        {
            throw new ArgumentException(
                $"Linear expects a trailing dimension of {InFeatures}, " +
                $"got {inputShape[inputShape.Count - 1]}.",
                nameof(inputShape));
        }

        var outputDims = inputShape.ToArray();
        outputDims[outputDims.Length - 1] = outFeatures;
        return new Shape(outputDims);
    }

    /// <inheritdoc />
    /// <remarks>
    /// For a deferred layer whose weight is not yet on a device, materializes it from the input
    /// shape's trailing dimension before reporting the output shape. For a layer already built
    /// with its in-features dimension, just validates and reports — the parameters are conceptually
    /// fixed at construction.
    /// </remarks>
    public override Shape Build(Shape inputShape)
    {
        // Not built yet: materialize from the input's trailing dimension first.
        if (weight is null && quantizedWeight is null)
        {
            if (inputShape.Rank < 1)
            {
                throw new ArgumentException(
                    "Linear requires an input of rank at least one to resolve its fan-in.",
                    nameof(inputShape));
            }

            // The checked cast throws OverflowException for a trailing dimension above
            // int.MaxValue instead of wrapping it.
            int deferredFanIn = checked((int)inputShape[^1]);
            Materialize(deferredFanIn);
        }

        // Runs for both branches, so an already built layer fed a mismatched trailing dimension
        // throws here.
        return OutputShape(inputShape);
    }

    /// <inheritdoc />
    protected override void MaterializeDeferred(
        IReadOnlyDictionary<string, IReadOnlyList<long>> recordedShapes)
    {
        // A no-op when the layer already holds a weight or no "weight" shape was recorded.
        if (weight is not null || quantizedWeight is not null
            || !recordedShapes.TryGetValue("weight", out IReadOnlyList<long>? weightShape))
        {
            return;
        }

        if (weightShape.Count != 2)
        {
            throw new ArgumentException(
                $"Cannot materialize a deferred Linear from a recorded weight of rank "
                + $"{weightShape.Count}; expected a rank-two [inFeatures, outFeatures] weight.",
                nameof(recordedShapes));
        }

        // Row count is in-features because the layout is [inFeatures, outFeatures]. The recorded
        // column count is not compared with outFeatures here.
        Materialize(checked((int)weightShape[0]));
    }

    private void Materialize(int inFeatures)
    {
        // Set before registration; the weight is [inFeatures, outFeatures] and the bias is
        // [outFeatures].
        InFeatures = inFeatures;
        weight = RegisterParameter(
            "weight",
            weightInitializer,
            [inFeatures, outFeatures],
            dtype,
            device);
        if (biasInitializer is not null)
        {
            bias = RegisterParameter(
                "bias",
                biasInitializer,
                [outFeatures],
                dtype,
                device);
        }
    }
}
