/*
 * Checks that a model's full state, buffers included, survives a save to a safetensors file or to
 * shards, a load from a dictionary, a snapshot and a rebuild from a spec, and that the graph and
 * summary views describe the same network. Net builds a seeded Linear–BatchNorm–ReLU–Linear stack.
 * State merges named parameters and buffers into one name-to-tensor map, and Eval runs a forward
 * pass under NoGradScope. Shapes turns name and shape pairs into one string, so a model and a file
 * header compare in a single assertion. Net(1) and Net(2) differ only in their seed, so equal
 * outputs after a load show that values, not just layout, were carried over.
 */
using System.Text.Json;
using Axiom.NN;

namespace Axiom.Tests;

public class CheckpointInspectionTests
{
    /// <summary>
    /// A fixed batch of 3 rows of 4 features, the input width of the first Linear in the networks
    /// built here.
    /// </summary>
    private static readonly Tensor X = Tensor.FromArray(new float[] { 0.5f, -1, 2, 1.5f, 0, -0.5f, -2, 1, 0.3f, 0.7f, -0.2f, 0.9f }, [3, 4]);

    // Linear(4, 8) 40 parameters, BatchNorm1d(8) 16 parameters and 16 buffer values, Linear(8, 2) 18 parameters.
    private static Sequential Net(long seed)
    {
        // Layers take their initial weights while the seeded scope is open, so the seed decides
        // the starting values; Net(1) and Net(2) share names and shapes but not values.
        using var _ = new RandomStateScope(seed);
        return new Sequential(new Linear(4, 8), new BatchNorm1d(8), new ReLU(), new Linear(8, 2));
    }

    /// <summary>
    /// Under NoGradScope BatchNorm normalizes with its running statistics without updating them, as
    /// the BatchNorm layer test shows. Eval can therefore be called repeatedly, and its outputs
    /// depend on the buffers; ToArray flattens the 3x2 result to six values.
    /// </summary>
    private static double[] Eval(Module model)
    {
        using var _ = new NoGradScope();
        return model.Forward(X).ToArray();
    }

    /// <summary>
    /// p.Value.Value unwraps each Parameter to the tensor it holds, so changes made through the map
    /// reach the model. Parameters come first, then buffers, and ToDictionary throws if a buffer
    /// name repeats a parameter name. Keys read like "0.weight" or "1.running_mean": child index,
    /// then member name.
    /// </summary>
    private static Dictionary<string, Tensor> State(Module model) =>
        model.NamedParameters().Select(p => KeyValuePair.Create(p.Key, p.Value.Value)).Concat(model.NamedBuffers()).ToDictionary();

    /// <summary>
    /// Each entry becomes "name [d0, d1]", joined by "; " in enumeration order, so two strings
    /// match only if names, order and shapes all agree.
    /// </summary>
    private static string Shapes(IEnumerable<KeyValuePair<string, long[]>> entries) =>
        string.Join("; ", entries.Select(e => $"{e.Key} [{string.Join(", ", e.Value)}]"));

    private static string Shapes(Module model) => Shapes(State(model).Select(e => KeyValuePair.Create(e.Key, e.Value.Shape.ToArray())));

    /// <summary>
    /// The tolerance grows with the expected value, 1e-5 * (1 + |e|): an expected 0 allows 1e-5 and
    /// an expected 100 allows 0.00101.
    /// </summary>
    private static void AssertClose(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++)
        {
            Assert.True(Math.Abs(expected[i] - actual[i]) <= 1e-5 * (1 + Math.Abs(expected[i])), $"at {i}: {expected[i]} vs {actual[i]}");
        }
    }

    [Fact]
    public void SaveThenLoadIntoAnotherSeedGivesTheSameOutputs()
    {
        using var dir = new TempDir();
        using Sequential a = Net(1), b = Net(2);
        // Without this step both models would hold default buffers, and a load that skipped
        // buffers would still pass.
        a.Forward(X); // moves the running statistics away from their defaults
        string path = dir.File("model.safetensors");
        Assert.False(a.Save(path).IsSharded);
        b.Load(path);
        AssertClose(Eval(a), Eval(b));

        // A safetensors file starts with an unsigned 64-bit little-endian header length, which
        // BinaryReader reads. That many bytes of JSON follow, mapping each tensor name to its
        // dtype, shape and offsets.
        using var reader = new BinaryReader(File.OpenRead(path));
        using JsonDocument header = JsonDocument.Parse(reader.ReadBytes((int)reader.ReadUInt64()));
        // The JSON object is enumerated in file order. The header must therefore list exactly the
        // state entries, in State order and with matching shapes; any other key would fail, since
        // every value must have a "shape".
        Assert.Equal(Shapes(a), Shapes(header.RootElement.EnumerateObject().Select(e =>
            KeyValuePair.Create(e.Name, e.Value.GetProperty("shape").EnumerateArray().Select(d => d.GetInt64()).ToArray()))));
    }

    [Fact]
    public void ShardedSaveLoadsFromTheBasePathAndTheIndex()
    {
        using var dir = new TempDir();
        using Sequential a = Net(1);
        a.Forward(X);
        string path = dir.File("model.safetensors");
        // A 64-unit shard limit is far below the size of this state, which forces Save to split it
        // over several files.
        SaveResult saved = a.Save(path, new SaveOptions { MaxShardSize = 64 });
        Assert.True(saved.IsSharded);
        Assert.True(saved.Shards.Count > 1 && saved.Shards.All(File.Exists));
        // Load must accept both the path given to Save and the path the result reports, rebuilding
        // the same outputs into a fresh Net(2) each time.
        foreach (string from in new[] { path, saved.Path })
        {
            using Sequential b = Net(2);
            b.Load(from);
            AssertClose(Eval(a), Eval(b));
        }
    }

    [Fact]
    public void LoadStateDictReportsMismatchesAndMaterializesDeferredLayers()
    {
        // The scope covers the whole test, so the source and deferred networks built below,
        // outside Net, start from reproducible weights.
        using var _ = new RandomStateScope(3);
        using Sequential a = Net(1), b = Net(2);
        Dictionary<string, Tensor> state = State(a);
        state.Remove("3.bias");
        state.Add("extra", Tensor.Zeros([1]));
        // Strict loading gathers every problem before throwing: one message names both the absent
        // 3.bias and the unexpected extra key, each in quotes.
        var error = Assert.Throws<ArgumentException>(() => b.LoadStateDict(state));
        Assert.Contains("'3.bias'", error.Message);
        Assert.Contains("'extra'", error.Message);

        // b's own bias is kept first, because the non-strict load must leave an absent key at its
        // current value.
        double[] bias = b.NamedParameters().Single(p => p.Key == "3.bias").Value.Value.ToArray();
        state.Remove("extra");
        // With extra removed only 3.bias is absent; non-strict mode skips it but still copies each
        // key present, as 0.weight shows.
        b.LoadStateDict(state, strict: false);
        Assert.Equal(bias, State(b)["3.bias"].ToArray());
        AssertClose(State(a)["0.weight"].ToArray(), State(b)["0.weight"].ToArray());

        // A wrong shape is an error even with strict off; after 3.bias is put back, the strict
        // load below still fails on the same weight.
        state["0.weight"] = Tensor.Zeros([8, 4]);
        Assert.Throws<ArgumentException>(() => b.LoadStateDict(state, strict: false));
        state["3.bias"] = Tensor.Zeros([2]);
        Assert.Throws<ArgumentException>(() => b.LoadStateDict(state));

        using var source = new Sequential(new Linear(4, 3), new ReLU());
        // Linear(outFeatures: 3) leaves its input width open; LoadStateDict sizes the layer from
        // the incoming weight, after which it computes what source computes on X.
        using var deferred = new Sequential(new Linear(outFeatures: 3), new ReLU());
        deferred.LoadStateDict(State(source));
        AssertClose(Eval(source), Eval(deferred));
    }

    [Fact]
    public void SnapshotsRollBackParametersAndBuffers()
    {
        using var _ = new RandomStateScope(3);
        using Sequential model = Net(1);
        double[] before = Eval(model);
        // Flattens every parameter, in Parameters order, so whole-model values compare in one
        // assertion.
        Func<double[]> parameters = () => [.. model.Parameters().SelectMany(p => p.Value.ToArray())];
        double[] weights = parameters();
        using ParameterSnapshot parameterSnapshot = model.CaptureParameters();
        using StateSnapshot stateSnapshot = model.CaptureState();

        model.Forward(X); // moves the BatchNorm running mean
        foreach (Parameter p in model.Parameters())
        {
            p.Value.CopyFromInPlace(p.Value.FullLike((Scalar)0.5));
        }

        // RestoreParameters brings the weights back but not the buffers: the running mean moved by
        // the forward pass is still nonzero.
        model.RestoreParameters(parameterSnapshot);
        Assert.Equal(weights, parameters());
        Assert.NotEqual(new double[8], State(model)["1.running_mean"].ToArray());
        // RestoreState covers buffers too, so the zero running mean captured earlier returns, and
        // with it the original outputs.
        model.RestoreState(stateSnapshot);
        Assert.Equal(new double[8], State(model)["1.running_mean"].ToArray());
        AssertClose(before, Eval(model));

        using var other = new Sequential(new Linear(4, 8));
        using StateSnapshot partialState = other.CaptureState();
        using ParameterSnapshot partialParameters = other.CaptureParameters();
        // Snapshots from a network holding only 0.weight and 0.bias are rejected by both restores
        // rather than applied in part.
        Assert.Throws<ArgumentException>(() => model.RestoreState(partialState));
        Assert.Throws<ArgumentException>(() => model.RestoreParameters(partialParameters));
    }

    [Fact]
    public void GraphHasOneNodePerModuleWithSequentialEdgesAndShapes()
    {
        using var _ = new RandomStateScope(1);
        using var model = new Sequential(new Linear(4, 8), new ReLU(), new Linear(8, 2));
        // Without an input shape the graph records structure only; with a [5, 4] input each node
        // also records the shapes passing through it.
        ModuleGraph plain = model.ToGraph(), shaped = model.ToGraph(new Shape(5, 4));

        Assert.Equal("Sequential", plain.Root.Type);
        Assert.Equal(["Linear", "ReLU", "Linear"], plain.Root.Children.Select(n => n.Type));
        // Constructor arguments are kept under their parameter names, while ReLU, built with none,
        // gets an empty map.
        Assert.Equal([8, 2], plain.Root.Children.Where(n => n.Type == "Linear").Select(n => (int)n.Arguments["outFeatures"]));
        Assert.Equal(4, (int)plain.Root.Children[0].Arguments["inFeatures"]);
        Assert.Empty(plain.Root.Children[1].Arguments);
        // Node ids are paths: the root is "0" and child i is "0/i". Sequential edges run from the
        // root to its first child, then from each child to the next.
        Assert.Equal(["0->0/0", "0/0->0/1", "0/1->0/2"], plain.Edges.Select(e => $"{e.Source}->{e.Target}"));
        Assert.All(plain.Edges, e => Assert.Equal(ModuleGraphEdgeKind.Sequential, e.Kind));
        Assert.All(plain.Root.Children, n => Assert.Null(n.OutputShape));

        // The root spans the whole pass, 5,4 in and 5,2 out, while the children chain
        // 5,4→5,8→5,8→5,2.
        Assert.Equal(["5,4->5,2", "5,4->5,8", "5,8->5,8", "5,8->5,2"], new[] { shaped.Root }.Concat(shaped.Root.Children)
            .Select(n => $"{string.Join(",", n.InputShape!)}->{string.Join(",", n.OutputShape!)}"));
        // A JSON round trip yields an equivalent graph, but recorded shapes make the plain and
        // shaped graphs differ.
        Assert.True(ModuleGraph.FromJson(shaped.ToJson()).Equivalent(shaped));
        Assert.False(plain.Equivalent(shaped));
    }

    [Fact]
    public void SummaryCountsParametersTrainableAndBuffers()
    {
        using Sequential model = Net(1);
        // State hands back the tensor inside the parameter, so this freezes 3.bias: the trainable
        // count drops by its 2 values, from 74 to 72.
        State(model)["3.bias"].RequiresGrad = false;
        ModelSummary plain = model.Summary(), shaped = model.Summary(new Shape(3, 4));

        // Totals are 40 + 16 + 18 = 74 parameters, 72 of them trainable, plus 16 buffer values,
        // all in BatchNorm1d.
        Assert.Equal((74, 72, 16), (plain.TotalParameterCount, plain.TrainableParameterCount, plain.BufferCount));
        // Rows list the root first, then the children in order; each row counts only that module's
        // own members, so Sequential and ReLU show 0.
        Assert.Equal([0, 40, 16, 0, 18], plain.Modules.Select(m => m.ParameterCount));
        Assert.Equal([0, 40, 16, 0, 16], plain.Modules.Select(m => m.TrainableParameterCount));
        Assert.Equal([0, 0, 16, 0, 0], plain.Modules.Select(m => m.BufferCount));
        Assert.All(plain.Modules, m => Assert.Null(m.OutputShape));
        // For a [3, 4] input the root ends at 3,2, while BatchNorm and ReLU keep the 3,8 they
        // receive.
        Assert.Equal(["3,2", "3,8", "3,8", "3,8", "3,2"], shaped.Modules.Select(m => string.Join(",", m.OutputShape!)));

        string table = shaped.Format();
        Assert.Contains("Total params: 74", table);
        Assert.Contains("Trainable params: 72", table);
        Assert.Contains("Total buffers: 16", table);
        Assert.Contains("BatchNorm1d", table);
    }

    [Fact]
    public void SpecRebuildsTheModelAndRegistrationAddsTypes()
    {
        using var _ = new RandomStateScope(3);
        using Sequential model = Net(1);
        using Module rebuilt = Module.FromSpec(model.ToSpec());
        Assert.Equal(Shapes(model), Shapes(rebuilt));
        rebuilt.LoadStateDict(State(model));
        AssertClose(Eval(model), Eval(rebuilt));

        using var custom = new Sequential(new Linear(4, 4), new CheckpointDoubler(3));
        // A module type with no registration has no spec, so ToSpec throws.
        Assert.Throws<NotSupportedException>(() => custom.ToSpec());
        ModuleRegistry.Register<CheckpointDoubler>(d => new Dictionary<string, object> { ["factor"] = d.Factor }, (a, _) => new CheckpointDoubler(Convert.ToDouble(a["factor"])));
        using Module copy = Module.FromSpec(custom.ToSpec());
        copy.LoadStateDict(State(custom));
        AssertClose(Eval(custom), Eval(copy));
    }

    /// <summary>
    /// A parameter-free module that scales its input, so the factor is its only state and a spec
    /// must carry it.
    /// </summary>
    private sealed class CheckpointDoubler(double factor) : Module
    {
        public double Factor => factor;

        public override Tensor Forward(Tensor input) => input.Mul(factor);
    }

    private sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Each instance gets its own randomly named directory; Dispose deletes it along with any
        /// shard files inside.
        /// </summary>
        private readonly string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "axiom-ckpt-" + Guid.NewGuid().ToString("N"))).FullName;

        public string File(string name) => Path.Combine(path, name);

        public void Dispose() => Directory.Delete(path, recursive: true);
    }
}
