namespace Axiom.Core;

/// <summary>How many scales a quantized tensor carries.</summary>
public enum QuantGranularity
{
    /// <summary>One scale for the whole tensor.</summary>
    PerTensor,

    /// <summary>One scale per index along the scheme's channel axis.</summary>
    PerChannel,

    /// <summary>One scale per row of the last axis (per token of an activation).</summary>
    PerToken,
}
