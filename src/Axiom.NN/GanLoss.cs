/*
 * Computes adversarial losses over lists of per-scale discriminator outputs. Each public method
 * first checks its lists with RequirePaired or RequireNonEmpty, then adds one scalar cost per
 * scale (or per feature map) into a running tensor, and divides by how many terms it added.
 * Feature matching detaches the real activations, so gradients reach only the generated side.
 */
namespace Axiom.NN;

/// <summary>
/// The adversarial objectives as direct discriminator / generator / feature-matching costs.
/// </summary>
public static class GanLoss
{
    /// <summary>
    /// The mean of the per-scale sums of each objective's discriminator cost.
    /// </summary>
    public static Tensor Discriminator(
        IReadOnlyList<Tensor> realScores,
        IReadOnlyList<Tensor> fakeScores,
        AdversarialObjective objective = AdversarialObjective.LeastSquares)
    {
        // Rejects a null or empty realScores and a count mismatch, so the loop runs at least once
        // and total is non-null at the division.
        RequirePaired(realScores, fakeScores, nameof(realScores), nameof(fakeScores));
        Tensor? total = null;
        for (var index = 0; index < realScores.Count; index++)
        {
            var real = Require(realScores[index], nameof(realScores));
            var fake = Require(fakeScores[index], nameof(fakeScores));
            // Hinge uses relu(1 - real) and relu(1 + fake), since Subtract(-1) adds one. For
            // example, real 0.5 and fake -2 give 0.5 + 0 = 0.5.
            var scale = objective == AdversarialObjective.LeastSquares
                ? real.Subtract(1).Pow(2).Mean().Add(fake.Pow(2).Mean())
                : real.Subtract(1).Neg().Relu().Mean().Add(fake.Subtract(-1).Relu().Mean());
            total = total is null ? scale : total.Add(scale);
        }

        // Dividing by the scale count gives the mean of the per-scale sums. For example, scales
        // costing 0.5 and 1.5 yield 1.0.
        return total!.Div(realScores.Count);
    }

    /// <summary>
    /// The mean of the per-scale generator costs: least squares pulls the fake scores to one;
    /// hinge takes the negated mean fake score.
    /// </summary>
    public static Tensor Generator(
        IReadOnlyList<Tensor> fakeScores,
        AdversarialObjective objective = AdversarialObjective.LeastSquares)
    {
        RequireNonEmpty(fakeScores, nameof(fakeScores));
        Tensor? total = null;
        foreach (var element in fakeScores)
        {
            var fake = Require(element, nameof(fakeScores));
            // Under hinge, a mean fake score of 0.3 gives a cost of -0.3, so raising fake scores
            // lowers it.
            var scale = objective == AdversarialObjective.LeastSquares
                ? fake.Subtract(1).Pow(2).Mean()
                : fake.Mean().Neg();
            total = total is null ? scale : total.Add(scale);
        }

        return total!.Div(fakeScores.Count);
    }

    /// <summary>
    /// The mean feature-map L1 gap between generated and real activations.
    /// </summary>
    public static Tensor FeatureMatching(
        IReadOnlyList<IReadOnlyList<Tensor>> realFeatures,
        IReadOnlyList<IReadOnlyList<Tensor>> fakeFeatures)
    {
        RequirePaired(realFeatures, fakeFeatures, nameof(realFeatures), nameof(fakeFeatures));
        Tensor? total = null;
        var maps = 0;
        for (var scale = 0; scale < realFeatures.Count; scale++)
        {
            var real = Require(realFeatures[scale], nameof(realFeatures));
            var fake = Require(fakeFeatures[scale], nameof(fakeFeatures));
            // Inner lists must also match in length but may be empty, which is why total can still
            // be null after both loops.
            RequirePaired(real, fake, nameof(realFeatures), nameof(fakeFeatures));
            for (var index = 0; index < real.Count; index++)
            {
                // The detached copy stops gradient into the real features, and using disposes it
                // once its map is built.
                using var target = Require(real[index], nameof(realFeatures)).Detach();
                var map = Require(fake[index], nameof(fakeFeatures)).Sub(target).Abs().Mean();
                total = total is null ? map : total.Add(map);
                maps++;
            }
        }

        if (total is null)
        {
            throw new ArgumentException(
                "Feature matching requires at least one feature map.", nameof(realFeatures));
        }

        // The divisor counts every map across all scales, so each map weighs equally whatever
        // scale it came from.
        return total.Div(maps);
    }

    /// <summary>
    /// Returns the value itself, so the check can sit inline in an expression.
    /// </summary>
    private static T Require<T>(T value, string name) where T : class =>
        value ?? throw new ArgumentNullException(
            name, name + " may not contain a null element.");

    private static void RequireNonEmpty<T>(IReadOnlyList<T> list, string name)
    {
        ArgumentNullException.ThrowIfNull(list, name);
        if (list.Count == 0)
        {
            throw new ArgumentException(name + " must hold at least one element.", name);
        }
    }

    private static void RequirePaired<T>(
        IReadOnlyList<T> left,
        IReadOnlyList<T> right,
        string leftName,
        string rightName)
    {
        RequireNonEmpty(left, leftName);
        ArgumentNullException.ThrowIfNull(right, rightName);
        if (left.Count != right.Count)
        {
            throw new ArgumentException(
                $"{leftName} and {rightName} must align, got {left.Count} against {right.Count}.",
                rightName);
        }
    }
}
