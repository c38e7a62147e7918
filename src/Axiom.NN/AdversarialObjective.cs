namespace Axiom.NN;

/// <summary>Specifies the adversarial training objective.</summary>
public enum AdversarialObjective
{
    /// <summary>Uses the hinge objective.</summary>
    Hinge,

    /// <summary>Uses the least-squares objective.</summary>
    LeastSquares,
}
