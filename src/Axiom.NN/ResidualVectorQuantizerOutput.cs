namespace Axiom.NN
{
    using Axiom.Core;

    /// <summary>
    /// The quantization of one RVQ pass.
    /// </summary>
    public readonly record struct ResidualVectorQuantizerOutput(Tensor Quantized, Tensor Codes, Tensor Loss);
}
