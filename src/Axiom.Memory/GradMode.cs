namespace Axiom.Memory;

/// <summary>Whether differentiable ops record a graph on this thread.</summary>
public static class GradMode
{
    [ThreadStatic]
    private static int disabledDepth;

    /// <summary>Gets a value indicating whether gradients are recorded: true unless a <see cref="NoGradScope"/> is open.</summary>
    public static bool IsEnabled => disabledDepth == 0;

    internal static void Disable() => disabledDepth++;

    internal static void Restore() => disabledDepth--;
}
