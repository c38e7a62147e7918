namespace Axiom.NN;

/// <summary>
/// The built-in token-selection strategies and their factories. Greedy argmax is the
/// deterministic single-track method; the sampled strategies post-process the logits and draw one
/// token per row with inverse-CDF sampling.
/// </summary>
public static class DecodeStrategy
{
    /// <summary>Deterministic greedy argmax: lowest vocabulary index wins a tie.</summary>
    public static IDecodeStrategy Greedy { get; } = new GreedyStrategy();

    /// <summary>
    /// Categorical sampling from <c>softmax(logits / temperature)</c>.
    /// </summary>
    /// <param name="temperature">Logits are divided by it before the softmax.</param>
    /// <param name="random">The draw source; the process-wide default stream when <c>null</c>.</param>
    public static IDecodeStrategy Sampled(
        double temperature = 1d,
        RandomState? random = null) =>
        new SampledStrategy(LogitProcessor.Temperature(temperature), random);

    /// <summary><see cref="Sampled(double, RandomState?)"/> over a fresh generator of the given seed.</summary>
    public static IDecodeStrategy Sampled(double temperature, long seed) =>
        Sampled(temperature, new RandomState(seed));

    /// <summary>
    /// Categorical sampling after an arbitrary processor chain; the chain must return finite
    /// <c>[N, V]</c> logits whose every row keeps at least one un-masked token.
    /// </summary>
    public static IDecodeStrategy Sampled(ILogitProcessor processor, RandomState? random = null)
    {
        ArgumentNullException.ThrowIfNull(processor);
        return new SampledStrategy(processor, random);
    }

    /// <summary>As <see cref="Sampled(ILogitProcessor, RandomState?)"/> over a fresh generator.</summary>
    public static IDecodeStrategy Sampled(ILogitProcessor processor, long seed) =>
        Sampled(processor, new RandomState(seed));

    /// <summary>The validated vocabulary axis of <c>[N, V]</c> next-token logits.</summary>
    private static long ValidatedVocab(Tensor logits)
    {
        ArgumentNullException.ThrowIfNull(logits);
        if (logits.Rank != 2)
        {
            throw new ArgumentException(
                $"A decode strategy expects rank-two next-token logits [N, V], got rank {logits.Rank}.",
                nameof(logits));
        }

        return logits.Shape[1];
    }

    /// <summary>Argmax over the vocabulary axis; ties resolve to the lowest index.</summary>
    private sealed class GreedyStrategy : IDecodeStrategy
    {
        public Tensor SelectToken(Tensor logits)
        {
            // Called only for the rank check; the vocabulary size is not needed here.
            DecodeStrategy.ValidatedVocab(logits);
            return logits.Argmax(dim: 1, keepdim: false);
        }
    }

    /// <summary>
    /// Processors, softmax, and inverse-CDF sampling as composed tensor math: a host vector of
    /// uniform draws compares elementwise against the running probability row, and the count of
    /// bins below the draw is the sampled index, clamped to the last vocabulary entry.
    /// </summary>
    private sealed class SampledStrategy(ILogitProcessor processor, RandomState? random) : IDecodeStrategy
    {
        public Tensor SelectToken(Tensor logits)
        {
            var vocabulary = DecodeStrategy.ValidatedVocab(logits);
            // Resolved on every call, so a null generator follows whatever the default stream is
            // at draw time.
            var source = random ?? RandomState.Default;
            var processed = processor.Process(logits).Softmax(dim: 1);
            var cumulative = processed.Cumsum(dim: 1);

            var batch = logits.Shape[0];
            var draws = new double[batch];
            for (var row = 0; row < draws.Length; row++)
            {
                draws[row] = source.NextUniform(0d, 1d);
            }

            // Shaped [N, 1] so each row's draw broadcasts against that row's [N, V] cumulative
            // values.
            var uniforms = Tensor.FromArray(
                draws, [batch, 1], logits.Dtype, logits.Device);
            // Inverse-CDF pick: the number of cumulative entries still below the draw is the
            // index. Example: probabilities [0.2, 0.5, 0.3] give cumulative [0.2, 0.7, 1.0], and a
            // draw of 0.65 passes one entry, so index 1. Rounding can leave the last entry just
            // under 1, and a draw above it would count V, so the clamp keeps it at V - 1.
            return cumulative.Lt(uniforms).Sum(1, false, TorchSharp.torch.ScalarType.Int64).ClampMax(vocabulary - 1);
        }
    }
}
