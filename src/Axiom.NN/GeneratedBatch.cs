namespace Axiom.NN;

/// <summary>
/// The padded result of one generation call: generated ids and their validity metadata.
/// </summary>
/// <param name="Tokens">Generated Int64 ids [count, maxNewTokens].</param>
/// <param name="Mask">Validity mask [count, maxNewTokens]: 1 at valid steps, 0 elsewhere.</param>
/// <param name="Lengths">Int64 [count]: the valid length of each row.</param>
public readonly record struct GeneratedBatch(Tensor Tokens, Tensor Mask, Tensor Lengths);
