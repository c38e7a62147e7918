using System;
using Axiom.Core;
using ScalarType = TorchSharp.torch.ScalarType;

namespace Axiom.NN;

/// <summary>
/// Factories for the speculative adjudication strategies.
/// </summary>
public static class SpeculativeStrategy
{
    /// <summary>
    /// Creates the sampled strategy at the given temperature.
    /// </summary>
    /// <param name="temperature">
    /// Divides the logits before the softmax. One samples the model as trained, and a higher value
    /// flattens toward uniform.
    /// </param>
    /// <param name="random">
    /// Supplies the draws; <see langword="null"/> uses the Default root stream.
    /// </param>
    public static ISpeculativeStrategy Sampled(double temperature = 1.0, RandomState? random = null) =>
        new SampledStrategy(LogitProcessor.Temperature(temperature), random);

    /// <summary>
    /// Creates the sampled strategy at <paramref name="temperature"/> from a fresh stream seeded
    /// deterministically.
    /// </summary>
    public static ISpeculativeStrategy Sampled(double temperature, long seed) =>
        Sampled(temperature, new RandomState(seed));

    /// <summary>
    /// Creates the sampled strategy under the given processor, so the proposal and its target are
    /// shaped by the same one.
    /// </summary>
    /// <param name="processor">The transform applied to both the draft's logits and the target's.</param>
    /// <param name="random">
    /// Supplies the draws; <see langword="null"/> uses the Default root stream.
    /// </param>
    public static ISpeculativeStrategy Sampled(ILogitProcessor processor, RandomState? random = null)
    {
        ArgumentNullException.ThrowIfNull(processor);
        return new SampledStrategy(processor, random);
    }

    /// <summary>
    /// Creates the sampled strategy under <paramref name="processor"/> from a fresh stream seeded
    /// deterministically.
    /// </summary>
    public static ISpeculativeStrategy Sampled(ILogitProcessor processor, long seed) =>
        Sampled(processor, new RandomState(seed));

    /// <summary>
    /// Returns V from [N, V]. Rank two is required so that argmax, gather and cumsum along dim 1
    /// always run over the vocabulary.
    /// </summary>
    private static long ValidatedVocab(Tensor logits)
    {
        ArgumentNullException.ThrowIfNull(logits);
        if (logits.Rank != 2)
        {
            throw new ArgumentException($"A speculative strategy expects rank-two next-token logits [N, V], got rank {logits.Rank}.", nameof(logits));
        }

        return logits.Shape[1];
    }

    /// <summary>
    /// Gets the deterministic strategy: a drafted token is accepted exactly when it is the target's
    /// next-token argmax, and the position after a rejection takes that argmax.
    /// </summary>
    public static ISpeculativeStrategy Greedy { get; } = new GreedyStrategy();

    /// <summary>
    /// Makes no draws, so the same logits always give the same proposal, verdict and bonus.
    /// </summary>
    private sealed class GreedyStrategy : ISpeculativeStrategy
    {
        public Tensor Propose(Tensor draftLogits)
        {
            ValidatedVocab(draftLogits);

            // The token with the largest logit: no probabilities and nothing to draw.
            return draftLogits.Argmax(dim: 1);
        }

        public (Tensor Accepted, Tensor Replacement) Adjudicate(Tensor draftLogits, Tensor targetLogits, Tensor proposed)
        {
            ValidatedVocab(draftLogits);
            ValidatedVocab(targetLogits);
            ArgumentNullException.ThrowIfNull(proposed);

            // The draft's column is not consulted: the target's own argmax decides, and where it
            // disagrees with the draft that argmax is the token the target would have produced.
            Tensor replacement = targetLogits.Argmax(dim: 1);
            // Accepted is a boolean per row. Replacement is returned for every row, whether that
            // row was accepted or not.
            return (proposed.Eq(replacement), replacement);
        }

        public Tensor Bonus(Tensor targetLogits)
        {
            ValidatedVocab(targetLogits);
            // The token that follows once every draft is accepted; like the other steps, it is the
            // target's argmax.
            return targetLogits.Argmax(dim: 1);
        }
    }

    /// <summary>
    /// One processor shapes both the draft and the target, so the acceptance ratio compares two
    /// distributions built the same way.
    /// </summary>
    private sealed class SampledStrategy : ISpeculativeStrategy
    {
        private readonly ILogitProcessor processor;
        private readonly RandomState? random;

        public SampledStrategy(ILogitProcessor processor, RandomState? random)
        {
            this.processor = processor;
            this.random = random;
        }

        /// <summary>
        /// Propose, Adjudicate and Bonus all draw from the same stream, so their call order fixes
        /// which draws each one gets.
        /// </summary>
        public Tensor Propose(Tensor draftLogits) => Sample(Distribution(draftLogits));

        public (Tensor Accepted, Tensor Replacement) Adjudicate(
            Tensor draftLogits,
            Tensor targetLogits,
            Tensor proposed)
        {
            // Proposed holds one vocabulary index per row, [N]. It is reshaped to [N, 1] so that
            // Gather picks one column per row.
            ArgumentNullException.ThrowIfNull(proposed);

            Tensor draft = Distribution(draftLogits);
            Tensor target = Distribution(targetLogits);

            // Each drafted token's own probability under the two distributions, gathered at the
            // row the strategy drew it from rather than indexed on the host.
            Tensor column = proposed.Reshape([proposed.Shape[0], 1]);
            // Example: a token with draft mass 0.6 and target mass 0.3 has a ratio of 0.5 and is
            // kept on about half the draws.
            Tensor draftMass = draft.Gather(dim: 1, column).Reshape([proposed.Shape[0]]);
            Tensor targetMass = target.Gather(dim: 1, column).Reshape([proposed.Shape[0]]);

            // min(1, p/q): the rule that makes the draft's preference cancel against its proposal
            // probability without introducing any bias towards what the draft favoured.
            Tensor ratio = targetMass.Div(draftMass).ClampMax(1.0);

            // One uniform per token, drawn independently of the proposal. A token is kept when
            // the draw falls under the ratio, which it does with probability min(1, p/q).
            Tensor draws = Draw(proposed.Shape[0], draft.Dtype, draft.Device);
            // Strict less-than. A ratio clamped to 1 keeps every draw below 1.
            Tensor accepted = draws.Lt(ratio);

            // The distribution a position is redrawn from at a rejection: the normalised positive
            // part of (target − draft). This is what restores the target's distribution exactly
            // once rejections are followed by a sample from it.
            Tensor residual = target.Sub(draft).Relu();

            // A row that can no longer be rejected — p <= q everywhere — has an empty residual,
            // and a rejection is probability zero there, so any normaliser stands in without
            // moving the output.
            Tensor norm = residual.Sum(dim: 1, keepdim: true);
            // Rows whose residual sums to zero are divided by 1 and stay all zeros. Dividing 0 by
            // 0 would fill them with NaN. Sample then returns the last column for such a row.
            Tensor normalised = norm.MaskedFill(norm.Le(0.0), 1.0);
            Tensor replacement = Sample(residual.Div(normalised));

            return (accepted, replacement);
        }

        public Tensor Bonus(Tensor targetLogits) => Sample(Distribution(targetLogits));

        /// <summary>
        /// The processor runs first and softmax runs after it, so each row is a distribution over V
        /// that sums to 1.
        /// </summary>
        private Tensor Distribution(Tensor logits)
        {
            ValidatedVocab(logits);
            return processor.Process(logits).Softmax(dim: 1);
        }

        /// <summary>
        /// Draws one index per row from a normalised distribution by inverting its cumulative
        /// sum, which keeps the sample a single traced comparison rather than a sort or a host
        /// round trip.
        /// </summary>
        private Tensor Sample(Tensor distribution)
        {
            // Used only by the final clamp.
            long vocab = distribution.Shape[1];

            // Inclusive: a draw is the first column whose cumulative mass reaches it.
            Tensor cumulative = distribution.Cumsum(dim: 1);
            // Example: a row [0.2, 0.5, 0.3] has cumulative [0.2, 0.7, 1.0]. A draw of 0.65 finds
            // one column short of it and gives index 1. A draw of exactly 0.7 also gives 1.
            Tensor draws = Draw(distribution.Shape[0], distribution.Dtype, distribution.Device)
                .Reshape([distribution.Shape[0], 1]);

            // The count of columns still short of the draw, which is the inverse-CDF index. A
            // draw can reach past the final cumulative mass through float error alone, and the
            // clamp keeps that on the last column rather than past it.
            return cumulative.Lt(draws)
                .Sum(dim: 1, keepdim: false, ScalarType.Int64)
                .ClampMax(vocab - 1);
        }

        private Tensor Draw(long rows, Dtype dtype, Device? device)
        {
            // With no stream given, RandomState.Default is read at every draw, so other users of
            // it shift these draws and these draws shift theirs.
            RandomState state = random ?? RandomState.Default;

            // One scalar per row, drawn from the explicit stream.
            var draws = new double[rows];
            // Draws are taken on the host in row order, so a seeded stream repeats results only
            // for the same row counts and the same sequence of calls.
            for (int i = 0; i < draws.Length; i++)
            {
                draws[i] = state.NextUniform(0.0, 1.0);
            }

            // Built in the distribution's dtype and on its device, so the comparisons against the
            // draws run there.
            return Tensor.FromArray<double>(draws, stackalloc long[] { rows }, dtype, device);
        }
    }
}
