using System;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Factories for the composable logit transforms used by generation sampling: temperature,
/// top-k, top-p, and HuggingFace-convention repetition penalty, plus composition.
/// </summary>
public static class LogitProcessor
{
    /// <summary>Creates a processor that divides logits by <paramref name="temperature"/>; lower is sharper.</summary>
    /// <param name="temperature">Must be positive.</param>
    public static ILogitProcessor Temperature(double temperature)
    {
        // Zero is rejected because every logit is divided by this value.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(temperature);
        return new TemperatureProcessor(temperature);
    }

    /// <summary>
    /// Creates a processor that masks everything outside the top <paramref name="k"/> logits
    /// per row to negative infinity. Ties at the k-th boundary keep every topk member, the
    /// same tie rule as PyTorch's and reference sampling.
    /// </summary>
    /// <param name="k">Must be positive; clamped to the vocabulary size.</param>
    public static ILogitProcessor TopK(long k)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(k);
        return new TopKProcessor(k);
    }

    /// <summary>
    /// Creates a processor that masks the tail beyond cumulative probability
    /// <paramref name="probability"/>: the first sorted token always survives, and a token is
    /// cut when its pre-inclusive cumulative probability reaches this value.
    /// </summary>
    /// <param name="probability">Within (0, 1].</param>
    public static ILogitProcessor TopP(double probability)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(probability);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(probability, 1.0);
        return new TopPProcessor(probability);
    }

    /// <summary>
    /// Creates a HuggingFace <c>RepetitionPenaltyLogitsProcessor</c> processor: logits of
    /// tokens appearing in a [N, S] over-vocabulary run are divided by
    /// <paramref name="penalty"/> when positive and multiplied when negative, the token set
    /// per row. Batch-independent, and implemented branch-free so it records into compiled
    /// program replays.
    /// </summary>
    /// <param name="penalty">Must be positive; 1 disables the processor.</param>
    /// <param name="tokens">Rank-two Int64 over-vocabulary ids; stays caller-owned.</param>
    public static ILogitProcessor RepetitionPenalty(double penalty, Tensor tokens)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(penalty);
        ArgumentNullException.ThrowIfNull(tokens);
        if (tokens.Rank != 2)
        {
            throw new ArgumentException(
                $"Repetition penalty expects rank-two [N, S] tokens, got rank {tokens.Rank}.",
                nameof(tokens));
        }

        if (tokens.Dtype != Dtype.Int64)
        {
            throw new ArgumentException(
                $"Repetition penalty expects Int64 tokens, got {tokens.Dtype}.",
                nameof(tokens));
        }

        return new RepetitionPenaltyProcessor(penalty, tokens);
    }

    /// <summary>Composes processors into one applying them in the given order.</summary>
    public static ILogitProcessor Compose(params ILogitProcessor[] processors)
    {
        ArgumentNullException.ThrowIfNull(processors);
        // Copied so later changes to the caller's array do not change the pipeline.
        var copy = (ILogitProcessor[])processors.Clone();
        foreach (ILogitProcessor processor in copy)
        {
            ArgumentNullException.ThrowIfNull(processor);
        }

        return new PipelineProcessor(copy);
    }

    internal static long ValidatedVocab(Tensor logits)
    {
        ArgumentNullException.ThrowIfNull(logits);
        if (logits.Rank != 2)
        {
            throw new ArgumentException(
                $"A logit processor expects rank-two next-token logits [N, V], got rank {logits.Rank}.",
                nameof(logits));
        }

        return logits.Shape[1];
    }

    private sealed class TemperatureProcessor(double temperature) : ILogitProcessor
    {
        public Tensor Process(Tensor logits)
        {
            ValidatedVocab(logits);
            return logits.Div(temperature);
        }
    }

    private sealed class TopKProcessor(long k) : ILogitProcessor
    {
        public Tensor Process(Tensor logits)
        {
            long vocab = ValidatedVocab(logits);
            // A k beyond the vocabulary keeps every token instead of failing in Topk.
            long kValue = Math.Min(k, vocab);
            Tensor topValues = logits.Topk(kValue, 1, largest: true).Item1;
            // Column kValue-1 of the descending top values is the k-th largest logit per row, kept
            // as [N, 1] to broadcast.
            Tensor threshold = topValues.Narrow(1, kValue - 1L, 1);
            // Strict less-than keeps every logit tied with the k-th value, so a row can keep more
            // than k tokens.
            Tensor cut = logits.Lt(threshold);
            return logits.MaskedFill(cut, double.NegativeInfinity);
        }
    }

    private sealed class TopPProcessor(double probability) : ILogitProcessor
    {
        public Tensor Process(Tensor logits)
        {
            ValidatedVocab(logits);
            (Tensor sortedLogits, Tensor indices) = logits.Sort(1, descending: true);
            // Softmax of the sorted logits equals the sorted probabilities, since softmax only
            // depends on the set of values.
            Tensor sorted = sortedLogits.Softmax(1);
            Tensor cumulative = sorted.Cumsum(1);
            // Exclusive cumulative sum: the first token's value is 0, and probability is positive,
            // so the top token is never cut. With probabilities 0.5, 0.3, 0.2 and p 0.8 this gives
            // 0, 0.5, 0.8, cutting only the last.
            Tensor before = cumulative.Sub(sorted);
            Tensor beyond = before.Ge(probability);
            Tensor cutSorted = beyond.Cast(logits.Dtype);
            Tensor zeros = logits.FullLike(0.0);
            // Scatters the sorted cut flags back to vocabulary order; each index appears once per
            // row, so every entry is 0 or 1.
            Tensor cutMap = zeros.ScatterAdd(1, indices, cutSorted);
            Tensor cut = cutMap.Gt(0.0);
            return logits.MaskedFill(cut, double.NegativeInfinity);
        }
    }

    private sealed class RepetitionPenaltyProcessor(double penalty, Tensor tokens) : ILogitProcessor
    {
        public Tensor Process(Tensor logits)
        {
            ValidatedVocab(logits);
            // Only the row count is checked here; each token id is used directly as a column index
            // into the logits.
            if (tokens.Shape[0] != logits.Shape[0])
            {
                throw new ArgumentException(
                    $"Repetition penalty expects tokens with {logits.Shape[0]} rows, got {tokens.Shape[0]}.",
                    nameof(logits));
            }

            // Branch-free presence mask: scatter-add ones at the token ids, one-hot style,
            // so the processor has no data-dependent branches and is graph-recordable.
            Tensor ones = tokens.Cast(logits.Dtype).FullLike(1.0);
            Tensor zeros = logits.FullLike(0.0);
            // Repeated ids add up past 1; only presence matters, so the count is compared against
            // zero.
            Tensor presentSums = zeros.ScatterAdd(1, tokens, ones);
            Tensor present = presentSums.Gt(0.0);
            Tensor positive = logits.Gt(0.0);
            // Multiplier map: 1 where absent, 1/penalty on present positive logits, penalty on
            // present non-positive ones. With penalty 2, logit 3 becomes 1.5 and -3 becomes -6; a
            // zero logit stays zero.
            Tensor penalized = logits.FullLike(1.0)
                .MaskedFill(present.LogicalAnd(positive), 1.0 / penalty)
                .MaskedFill(present.LogicalAnd(positive.LogicalNot()), penalty);
            return logits.Mul(penalized);
        }
    }

    private sealed class PipelineProcessor(ILogitProcessor[] processors) : ILogitProcessor
    {
        public Tensor Process(Tensor logits)
        {
            // Validated even for an empty pipeline, which then returns the input unchanged.
            ValidatedVocab(logits);
            Tensor current = logits;
            foreach (ILogitProcessor processor in processors)
            {
                current = processor.Process(current);
            }

            return current;
        }
    }
}
