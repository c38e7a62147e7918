using System.Collections.Concurrent;
using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// Turns modules into <see cref="ModuleSpec"/>s and back. Each registered type names how its
/// constructor arguments are read from a module and how a module is built from them and from its
/// rebuilt sub-modules. Registered from the start: the library's own layers and containers whose constructor arguments they expose.
/// </summary>
public static class ModuleRegistry
{
    private static readonly Dtype[] Dtypes = [Dtype.Float32, Dtype.Float64, Dtype.Float16, Dtype.Int64, Dtype.Int8, Dtype.Bool];

    private static readonly ConcurrentDictionary<string, Registration> Registrations = new(StringComparer.Ordinal);

    static ModuleRegistry()
    {
        Register<Linear>(
            m => Args(("inFeatures", m.InFeatures), ("outFeatures", m.OutFeatures), ("bias", m.HasBias), ("dtype", m.Dtype.ToString())),
            (a, _) => Int(a, "inFeatures") == 0
                ? new Linear(Int(a, "outFeatures"), DtypeOf(a), (bool)a["bias"])
                : new Linear(Int(a, "inFeatures"), Int(a, "outFeatures"), DtypeOf(a), (bool)a["bias"]));
        Register<Embedding>(
            m => Args(("numEmbeddings", m.NumEmbeddings), ("embeddingDim", m.EmbeddingDim), ("dtype", m.Parameters()[0].Value.Dtype.ToString())),
            (a, _) => new Embedding(Int(a, "numEmbeddings"), Int(a, "embeddingDim"), DtypeOf(a)));
        Register<Dropout>(m => Args(("probability", m.Probability)), (a, _) => new Dropout(Double(a, "probability")));
        Register<Dropout2d>(m => Args(("probability", m.Probability)), (a, _) => new Dropout2d(Double(a, "probability")));
        Register<Flatten>(m => Args(("startDim", m.StartDim), ("endDim", m.EndDim)), (a, _) => new Flatten(Int(a, "startDim"), Int(a, "endDim")));
        Register<ReLU>(_ => Args(), (_, _) => new ReLU());
        Register<LeakyReLU>(m => Args(("negativeSlope", m.NegativeSlope)), (a, _) => new LeakyReLU(Double(a, "negativeSlope")));
        Register<GELU>(m => Args(("approximate", m.Approximate)), (a, _) => new GELU((string)a["approximate"]));
        Register<SiLU>(_ => Args(), (_, _) => new SiLU());
        Register<Sigmoid>(_ => Args(), (_, _) => new Sigmoid());
        Register<Tanh>(_ => Args(), (_, _) => new Tanh());
        Register<LayerNorm>(NormArgs, (a, _) => new LayerNorm(NormalizedShape(a), Double(a, "eps"), DtypeOf(a)));
        Register<RMSNorm>(NormArgs, (a, _) => new RMSNorm(NormalizedShape(a), Double(a, "eps"), DtypeOf(a)));
        Register<BatchNorm1d>(BatchNormArgs, (a, _) => new BatchNorm1d(Long(a, "numFeatures"), Double(a, "eps"), Double(a, "momentum"), DtypeOf(a)));
        Register<BatchNorm2d>(BatchNormArgs, (a, _) => new BatchNorm2d(Long(a, "numFeatures"), Double(a, "eps"), Double(a, "momentum"), DtypeOf(a)));
        Register<SequencePool>(m => Args(("mode", m.Mode.ToString())), (a, _) => new SequencePool(Enum.Parse<SequencePooling>((string)a["mode"])));
        Register<Scale>(m => Args(("factor", m.Factor)), (a, children) => new Scale(Double(a, "factor"), children.Single()));
        Register<Sequential>(_ => Args(), (_, children) => new Sequential([.. children]));
        Register<Residual>(_ => Args(), (_, children) => new Residual([.. children]));
        Register<Concat>(_ => Args(), (_, children) => new Concat([.. children]));
    }

    /// <summary>
    /// Registers a module type under its type name, replacing any earlier registration of that name.
    /// </summary>
    /// <typeparam name="TModule">The module type.</typeparam>
    /// <param name="describe">Reads the constructor arguments from a module, by parameter name.</param>
    /// <param name="build">Builds a module from its arguments and its rebuilt sub-modules, in registration order.</param>
    public static void Register<TModule>(
        Func<TModule, IReadOnlyDictionary<string, object>> describe,
        Func<IReadOnlyDictionary<string, object>, IReadOnlyList<Module>, TModule> build)
        where TModule : Module
    {
        ArgumentNullException.ThrowIfNull(describe);
        ArgumentNullException.ThrowIfNull(build);
        Registrations[typeof(TModule).Name] = new Registration(typeof(TModule), module => describe((TModule)module), build);
    }

    /// <summary>Describes a module and, recursively, its sub-modules.</summary>
    /// <param name="module">The module.</param>
    /// <returns>The spec.</returns>
    /// <exception cref="NotSupportedException">The module's type, or a sub-module's, is not registered.</exception>
    public static ModuleSpec Describe(Module module)
    {
        ArgumentNullException.ThrowIfNull(module);
        Type type = module.GetType();
        if (!Registrations.TryGetValue(type.Name, out Registration? registration) || registration.Type != type)
        {
            throw new NotSupportedException(
                $"{type.Name} is not registered with {nameof(ModuleRegistry)}; register it to describe it.");
        }

        return new ModuleSpec(
            type.Name,
            registration.Describe(module),
            [.. module.NamedChildren().Select(child => KeyValuePair.Create(child.Key, Describe(child.Value)))]);
    }

    /// <summary>Builds a new module from a spec, recursing into its children; no weight is restored.</summary>
    /// <param name="spec">The spec.</param>
    /// <returns>The new module.</returns>
    /// <exception cref="NotSupportedException">The spec's type, or a child's, is not registered.</exception>
    public static Module Build(ModuleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!Registrations.TryGetValue(spec.Type, out Registration? registration))
        {
            throw new NotSupportedException(
                $"{spec.Type} is not registered with {nameof(ModuleRegistry)}; register it to build it.");
        }

        return registration.Build(spec.Arguments, [.. spec.Children.Select(child => Build(child.Value))]);
    }

    private static Dictionary<string, object> Args(params (string Name, object Value)[] arguments) =>
        arguments.ToDictionary(argument => argument.Name, argument => argument.Value, StringComparer.Ordinal);

    private static Dictionary<string, object> NormArgs(LayerNormBase m) =>
        Args(("normalizedShape", m.NormalizedShape.ToArray()), ("eps", m.Eps), ("dtype", m.Parameters()[0].Value.Dtype.ToString()));

    private static Dictionary<string, object> BatchNormArgs(BatchNorm m) =>
        Args(("numFeatures", m.NumFeatures), ("eps", m.Eps), ("momentum", m.Momentum), ("dtype", m.RunningMean.Dtype.ToString()));

    private static int Int(IReadOnlyDictionary<string, object> arguments, string name) => Convert.ToInt32(arguments[name], null);

    private static long Long(IReadOnlyDictionary<string, object> arguments, string name) => Convert.ToInt64(arguments[name], null);

    private static double Double(IReadOnlyDictionary<string, object> arguments, string name) => Convert.ToDouble(arguments[name], null);

    private static long[] NormalizedShape(IReadOnlyDictionary<string, object> arguments) => (long[])arguments["normalizedShape"];

    private static Dtype DtypeOf(IReadOnlyDictionary<string, object> arguments) =>
        Array.Find(Dtypes, dtype => dtype.ToString() == (string)arguments["dtype"])
        ?? throw new ArgumentException($"Unknown dtype '{arguments["dtype"]}'.", nameof(arguments));

    private sealed record Registration(
        Type Type,
        Func<Module, IReadOnlyDictionary<string, object>> Describe,
        Func<IReadOnlyDictionary<string, object>, IReadOnlyList<Module>, Module> Build);
}
