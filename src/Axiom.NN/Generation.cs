using Axiom.Core;

namespace Axiom.NN;

/// <summary>Selects the next token identifier from model logits.</summary>
public interface IDecodeStrategy
{
    /// <summary>Selects a sampled or deterministic token identifier.</summary>
    /// <param name="logits">A logit vector or batch along its last dimension.</param>
    Tensor SelectToken(Tensor logits);
}

/// <summary>Transforms token logits before decode selection.</summary>
public interface ILogitProcessor
{
    /// <summary>Applies constraints to logits without changing shape.</summary>
    Tensor Process(Tensor logits);
}

/// <summary>Proposes and verifies draft tokens for speculative decoding.</summary>
public interface ISpeculativeStrategy
{
    /// <summary>Proposes tokens from the draft model logits.</summary>
    /// <param name="draftLogits">The draft model logits.</param>
    Tensor Propose(Tensor draftLogits);

    /// <summary>Decides which proposed tokens the target model accepts.</summary>
    /// <param name="draftLogits">The draft model logits.</param>
    /// <param name="targetLogits">The target model logits.</param>
    /// <param name="proposed">The proposed tokens.</param>
    (Tensor Accepted, Tensor Replacement) Adjudicate(Tensor draftLogits, Tensor targetLogits, Tensor proposed);

    /// <summary>Selects the extra token taken from the target model logits.</summary>
    /// <param name="targetLogits">The target model logits.</param>
    Tensor Bonus(Tensor targetLogits);
}
