using System.Runtime.CompilerServices;
using Axiom.Core;
using Axiom.Memory;

namespace Axiom.NN;

/// <summary>
/// Base class for building networks. Derive from it, register state through the
/// registration helpers, and call <see cref="Dispose()" /> when finished.
///
/// Three kinds of state are tracked: <see cref="Parameter" />s that gradients reach,
/// <see cref="Tensor" /> buffers that are saved in checkpoints, and
/// sub-<see cref="Module" />s. Each is registered under a local name; a nested tree
/// answers to dot-separated qualified names such as
/// <c>encoder.layer0.weight</c>.
/// </summary>
public abstract class Module : IParameterSource, IDisposable
{
    // Local names: own entries first, then the children's qualified names.
    // Registration order is kept per kind, because it fixes iteration order.
    private readonly NamedRegistry<Parameter> parameters = new NamedRegistry<Parameter>();
    private readonly NamedRegistry<Tensor> buffers = new NamedRegistry<Tensor>();
    private readonly NamedRegistry<Module> children = new NamedRegistry<Module>();

    // The stream property initializers draw from; defaults to the shared one.
    private RandomState random = RandomState.Default;

    private bool disposed;

    /// <summary>
    /// The random stream that parameter initializers of this module draw from.
    /// </summary>
    protected RandomState Random
    {
        get => this.random;
        set
        {
            // Null is rejected, so initializers always have a stream.
            System.ArgumentNullException.ThrowIfNull(value);
            this.random = value;
        }
    }

    /// <summary>
    /// Applies the layer to <paramref name="input" />. Layers define this.
    /// </summary>
    public virtual Tensor Forward(Tensor input)
    {
        // TryOutputShape and the graph and summary views catch NotSupportedException, so a module
        // without a forward pass still appears in them.
        throw new NotSupportedException(
            $"{this.GetType().Name} does not define a forward pass.");
    }

    /// <summary>
    /// The output shape this layer produces for an input of the given shape, computed
    /// without evaluating anything. Layers whose shape changes override this; the
    /// graph and summary views use it to propagate shapes through the tree.
    /// </summary>
    public virtual Shape OutputShape(Shape inputShape)
    {
        // Throwing NotSupportedException lets the graph and summary views record the shape as
        // unknown instead of failing.
        throw new NotSupportedException(
            $"{this.GetType().Name} does not define a shape transform.");
    }

    /// <summary>
    /// Propagates an input shape through the module, materializing any parameter whose
    /// shape is only known at that point, and returns the output shape. A deferred
    /// module overrides this to infer its weights from <paramref name="inputShape" />.
    /// For an ordinary module it is just the output shape, with no parameter involved.
    /// </summary>
    public virtual Shape Build(Shape inputShape)
    {
        // For an ordinary module, Build only propagates the shape; nothing is materialized.
        return OutputShape(inputShape);
    }

    /// <summary>
    /// Registers a learnable parameter under a local name.
    /// </summary>
    protected Parameter RegisterParameter(string name, Parameter parameter)
    {
        System.ArgumentNullException.ThrowIfNull(parameter);
        Reserve(name);
        this.parameters.Add(name, parameter);
        return parameter;
    }

    /// <summary>
    /// Initializes and registers a parameter in one step, drawing from this module's
    /// <see cref="Random" /> stream.
    /// </summary>
    protected Parameter RegisterParameter(
        string name,
        IInitializer initializer,
        System.ReadOnlySpan<long> shape,
        Dtype dtype,
        Device? device = null)
    {
        System.ArgumentNullException.ThrowIfNull(initializer);
        // The initializer draws from the current Random stream, so the stream must be set before
        // this call to affect it.
        return RegisterParameter(name, new Parameter(initializer.Initialize(shape, dtype, device, this.random)));
    }

    /// <summary>
    /// Registers non-learnable state that travels with the module: it appears in the
    /// state dictionary of <see cref="StateDict" />, and so in a checkpoint, but never
    /// among the <see cref="Parameters()">parameters</see> handed to an optimizer.
    /// Running statistics are the usual case.
    /// </summary>
    protected Tensor RegisterBuffer(string name, Tensor buffer)
    {
        System.ArgumentNullException.ThrowIfNull(buffer);
        Reserve(name);
        this.buffers.Add(name, buffer);
        return buffer;
    }

    /// <summary>
    /// Replaces a registered buffer while keeping its place in the state dictionary.
    /// The module takes over the new buffer, so do not dispose it yourself; the one it
    /// replaces is disposed unless it is also the one passed.
    /// </summary>
    protected Tensor UpdateBuffer(string name, Tensor buffer)
    {
        // Checked first, so a disposed module never takes ownership of the new buffer.
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        System.ArgumentNullException.ThrowIfNull(buffer);
        // Replace leaves the order list untouched, so the buffer keeps its position; an
        // unregistered name throws before anything is detached or disposed.
        Tensor old = this.buffers.Replace(name, buffer);

        // The module now owns the new buffer, so the current dispose scope must not
        // release it.
        DisposeScope.Current?.Detach(buffer.Handle);
        if (!ReferenceEquals(old, buffer))
        {
            // Replacing a buffer with itself must not dispose it.
            old.Dispose();
        }

        return buffer;
    }

    /// <summary>
    /// Removes a parameter and hands it back. The caller then owns it and must
    /// dispose it.
    /// </summary>
    protected Parameter DeregisterParameter(string name)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        // Remove also drops the name from the order list, so the name can be registered again.
        return this.parameters.Remove(name);
    }

    /// <summary>
    /// Registers a sub-module under a local name; its parameters and buffers then appear
    /// under qualified names such as <c>encoder.weight</c>.
    /// </summary>
    protected TModule RegisterModule<TModule>(string name, TModule module)
        where TModule : Module
    {
        System.ArgumentNullException.ThrowIfNull(module);
        Reserve(name);
        this.children.Add(name, module);
        return module;
    }

    /// <inheritdoc />
    public IEnumerable<KeyValuePair<string, Parameter>> NamedParameters() =>
        Named(this.parameters, child => child.NamedParameters());

    /// <inheritdoc />
    public IEnumerable<KeyValuePair<string, Tensor>> NamedBuffers() =>
        Named(this.buffers, child => child.NamedBuffers());

    /// <summary>
    /// The directly registered sub-modules. Unlike <see cref="NamedParameters" />, this
    /// stops one level down.
    /// </summary>
    public IEnumerable<KeyValuePair<string, Module>> NamedChildren() => this.children.Entries;

    /// <inheritdoc />
    public IReadOnlyList<Parameter> Parameters()
    {
        // A new list is built on each call; later registrations do not show up in it.
        return [.. this.NamedParameters().Select(entry => entry.Value)];
    }

    /// <inheritdoc />
    public IReadOnlyList<Tensor> Buffers()
    {
        // A new list is built on each call, like Parameters.
        return [.. this.NamedBuffers().Select(entry => entry.Value)];
    }

    /// <summary>
    /// Converts the weights of this module and every sub-module per the scheme.
    /// </summary>
    public void QuantizeWeights(QuantScheme scheme)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        // A Linear is quantized itself and then its children are still visited.
        if (this is Linear linear)
        {
            linear.Quantize(scheme);
        }

        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.QuantizeWeights(scheme);
        }
    }

    /// <summary>
    /// Prepares the tree for quantization-aware training with the given weight scheme
    /// and optional activation scheme. The base forwards the call to every sub-module.
    /// </summary>
    public virtual void PrepareQuantizationAwareTraining(QuantScheme weightScheme, QuantScheme? activationScheme = null)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.PrepareQuantizationAwareTraining(weightScheme, activationScheme);
        }
    }

    /// <summary>
    /// Converts the tree after quantization-aware training. The base forwards the call
    /// to every sub-module.
    /// </summary>
    public virtual void ConvertQuantizationAwareTraining()
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.ConvertQuantizationAwareTraining();
        }
    }

    /// <summary>
    /// Applies dynamic activation quantization with the scheme across the tree.
    /// </summary>
    public virtual void QuantizeActivationsDynamic(QuantScheme scheme)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.QuantizeActivationsDynamic(scheme);
        }
    }

    /// <summary>
    /// Starts activation calibration with the scheme across the tree.
    /// </summary>
    public virtual void BeginActivationCalibration(QuantScheme scheme)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.BeginActivationCalibration(scheme);
        }
    }

    /// <summary>
    /// Finishes an activation calibration cycle across the tree.
    /// </summary>
    public virtual void FinishActivationCalibration()
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.FinishActivationCalibration();
        }
    }

    /// <summary>
    /// Applies static activation quantization with the scheme across the tree.
    /// </summary>
    public virtual void QuantizeActivationsStatic(QuantScheme scheme)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.QuantizeActivationsStatic(scheme);
        }
    }

    /// <summary>
    /// Copies a state dictionary into this module's corresponding parameters and
    /// buffers. With <paramref name="strict" /> set, a mismatch between the two key sets
    /// is an error. <see cref="Load" /> comes through here too.
    /// </summary>
    public void LoadStateDict(
        IReadOnlyDictionary<string, Tensor> stateDict,
        bool strict = true)
    {
        System.ArgumentNullException.ThrowIfNull(stateDict);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);

        // Deferred parameters have no storage yet: each one needs the checkpoint's
        // shape for its own name before anything below can read it.
        this.MaterializeDeferredTree(stateDict);

        Dictionary<string, Tensor> targets = this.StateDict();

        // In the strict case the key sets must agree exactly but order does not matter, so
        // compare them as sets.
        if (strict)
        {
            // Missing keys are module entries absent from stateDict; unexpected keys are stateDict
            // entries the module lacks.
            string[] missing = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(targets.Keys, name => !stateDict.ContainsKey(name)));
            string[] unexpected = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(stateDict.Keys, name => !targets.ContainsKey(name)));
            if (missing.Length > 0 || unexpected.Length > 0)
            {
                throw new System.ArgumentException(
                    DescribeMismatch(missing, unexpected),
                    nameof(stateDict));
            }
        }

        // Entries are copied one at a time, so a shape mismatch found partway leaves the earlier
        // entries already overwritten.
        foreach (KeyValuePair<string, Tensor> target in targets)
        {
            if (!stateDict.TryGetValue(target.Key, out Tensor? source))
            {
                // Only reachable when strict is false: module entries absent from the checkpoint
                // keep their current values, and extra checkpoint keys are ignored.
                continue;
            }

            // Shapes are checked even when strict is false.
            if (!System.Linq.Enumerable.SequenceEqual(source.Shape, target.Value.Shape))
            {
                throw new System.ArgumentException(
                    $"Shape mismatch for '{target.Key}': target is [{string.Join(", ", target.Value.Shape)}] "
                    + $"but source is [{string.Join(", ", source.Shape)}].",
                    nameof(stateDict));
            }

            // Write through the module's target content rather than rebinding it, so
            // anything holding a reference to the live tensor keeps seeing it.
            target.Value.CopyFromInPlace(source);
        }
    }

    /// <summary>
    /// Formats exactly the gaps between two key sets, so the message names the failure
    /// rather than just counting it.
    /// </summary>
    private static string DescribeMismatch(string[] missing, string[] unexpected)
    {
        List<string> parts = [];
        if (missing.Length > 0)
        {
            parts.Add("missing key(s): " + string.Join(", ", System.Linq.Enumerable.Select(missing, name => $"'{name}'")));
        }

        if (unexpected.Length > 0)
        {
            parts.Add("unexpected key(s): " + string.Join(", ", System.Linq.Enumerable.Select(unexpected, name => $"'{name}'")));
        }

        return "Error(s) in loading state_dict: " + string.Join("; ", parts) + ".";
    }

    /// <summary>
    /// Materializes deferred parameters of this module from the shapes recorded under
    /// their local names in <paramref name="recordedShapes" />. The base does nothing;
    /// a module with deferred parameters overrides this. Keys that match nothing are
    /// left for the strict-mode mismatch report.
    /// </summary>
    protected virtual void MaterializeDeferred(
        IReadOnlyDictionary<string, IReadOnlyList<long>> recordedShapes)
    {
    }

    /// <summary>
    /// Runs the deferred pass over the whole tree with the checkpoint's shapes.
    /// </summary>
    private void MaterializeDeferredTree(IReadOnlyDictionary<string, Tensor> stateDict)
    {
        // Only shapes are passed down, so deferred materialization never reads the checkpoint's
        // values.
        Dictionary<string, IReadOnlyList<long>> shapes = new(stateDict.Count, StringComparer.Ordinal);
        foreach (KeyValuePair<string, Tensor> entry in stateDict)
        {
            shapes[entry.Key] = entry.Value.Shape;
        }

        this.MaterializeDeferredFrom(shapes);
    }

    /// <summary>
    /// Hands this module the shapes under its own local names, then passes each child
    /// the keys below its name with that prefix removed.
    /// </summary>
    private void MaterializeDeferredFrom(
        IReadOnlyDictionary<string, IReadOnlyList<long>> shapes)
    {
        Dictionary<string, IReadOnlyList<long>> own = new(StringComparer.Ordinal);
        Dictionary<string, Dictionary<string, IReadOnlyList<long>>> perChild = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, IReadOnlyList<long>> entry in shapes)
        {
            // Registration names never contain '.', so the first dot always ends the child's name:
            // "encoder.layer0.weight" goes to child "encoder" as "layer0.weight".
            int split = entry.Key.IndexOf('.', System.StringComparison.Ordinal);
            if (split < 0)
            {
                // A key with no dot is a local name of this module.
                own[entry.Key] = entry.Value;
                continue;
            }

            string childName = entry.Key[..split];
            if (!perChild.TryGetValue(childName, out var bucket))
            {
                perChild[childName] = bucket = new Dictionary<string, IReadOnlyList<long>>(StringComparer.Ordinal);
            }

            bucket[entry.Key[(split + 1) ..]] = entry.Value;
        }

        // The parent materializes before its children, and each child only sees keys under its own
        // prefix.
        this.MaterializeDeferred(own);

        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            // Keys whose prefix names no registered child are dropped here; they stay in
            // stateDict, so the strict check still reports them as unexpected.
            if (perChild.TryGetValue(child.Key, out var forChild))
            {
                child.Value.MaterializeDeferredFrom(forChild);
            }
        }
    }

    /// <summary>
    /// Releases every tensor this module registered, its <see cref="Parameter" />s,
    /// buffers, and sub-modules, children first. A module that is not disposed when it is
    /// no longer needed keeps holding its native storage.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the registered state held directly by this module instance (and,
    /// recursively, its children). Override to add state this class owns outside the
    /// registration helpers, and call the base so the rest of the tree is released too.
    /// </summary>
    /// <param name="disposing">False from a finalizer, where there is nothing to release.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }

        // Set before any release, so a repeated call returns at once; the finalizer path also
        // marks the module disposed.
        this.disposed = true;
        // From a finalizer, other managed objects may already be finalized, so nothing is touched.
        if (!disposing)
        {
            return;
        }

        // Children are released first, then this module's buffers, then its parameters.
        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            child.Value.Dispose();
        }

        foreach (KeyValuePair<string, Tensor> buffer in this.buffers.Entries)
        {
            buffer.Value.Dispose();
        }

        foreach (KeyValuePair<string, Parameter> parameter in this.parameters.Entries)
        {
            parameter.Value.Dispose();
        }
    }

    // This module's own entries first; then each child's names, qualified
    // with the child's registration name.
    private IEnumerable<KeyValuePair<string, T>> Named<T>(
        NamedRegistry<T> own,
        Func<Module, IEnumerable<KeyValuePair<string, T>>> fromChild)
    {
        foreach (KeyValuePair<string, T> entry in own.Entries)
        {
            yield return entry;
        }

        foreach (KeyValuePair<string, Module> child in this.children.Entries)
        {
            foreach (KeyValuePair<string, T> nested in fromChild(child.Value))
            {
                // A child "encoder" yielding "layer0.weight" gives "encoder.layer0.weight"; this
                // repeats at every level, so each name carries the full path.
                yield return new KeyValuePair<string, T>(child.Key + "." + nested.Key, nested.Value);
            }
        }
    }

    private void Reserve(string name)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        System.ArgumentException.ThrowIfNullOrEmpty(name);
        // A dot would make qualified names ambiguous and would break the first-dot split in
        // MaterializeDeferredFrom.
        if (name.Contains('.', System.StringComparison.Ordinal))
        {
            throw new System.ArgumentException(
                "A registration name cannot contain '.', which separates qualified names.",
                nameof(name));
        }

        // Parameters, buffers and children share one namespace, so qualified names stay unique;
        // StateDict would otherwise throw on the duplicate key.
        if (this.parameters.Contains(name) || this.buffers.Contains(name) || this.children.Contains(name))
        {
            throw new System.ArgumentException(
                $"A parameter, buffer, or sub-module named '{name}' is already registered.",
                nameof(name));
        }
    }

    /// <summary>
    /// The module tree as a graph, for inspection rather than execution: one node per
    /// module carrying its type, its constructor arguments, and its position in the
    /// tree. The names are the registration names, so the graph agrees with
    /// <see cref="NamedParameters()" />. The children of a module are wired into a
    /// chain in registration order, starting from their parent.
    ///
    /// Shapes are unknown here, since a module does not carry them; use the overload
    /// taking a sample input shape when the children maintain one.
    /// </summary>
    public ModuleGraph ToGraph(string? name = null) => this.BuildGraph(null, name);

    /// <summary>
    /// Like <see cref="ToGraph(string?)" />, annotating each node with its input and
    /// output shape by propagating a sample input down the tree. A node whose output
    /// shape cannot be computed keeps it null.
    /// </summary>
    public ModuleGraph ToGraph(Shape sampleInputShape, string? name = null) =>
        this.BuildGraph(sampleInputShape, name);

    private ModuleGraph BuildGraph(Shape? sampleInputShape, string? name)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        List<ModuleGraphEdge> edges = [];
        // The root gets id "0"; children get "0/0", "0/1", and a grandchild "0/1/0", so an id
        // encodes the path.
        ModuleGraphNode root = BuildNode(this, string.Empty, "0", 0, 0, sampleInputShape, edges);
        return new ModuleGraph(name ?? root.Type, root, edges);
    }

    private static ModuleGraphNode BuildNode(
        Module module,
        string name,
        string id,
        int layer,
        int position,
        Shape? input,
        List<ModuleGraphEdge> edges)
    {
        (Module self, string typeName, IReadOnlyDictionary<string, object> arguments) = Resolve(module);
        // Null whenever the input shape is null or the module cannot compute it.
        Shape? output = TryOutputShape(self, input);

        List<ModuleGraphNode> children = [];
        Shape? childInput = input;
        string? previousId = null;
        int index = 0;
        foreach (KeyValuePair<string, Module> child in self.NamedChildren())
        {
            string childId = $"{id}/{index}";
            ModuleGraphNode childNode = BuildNode(child.Value, child.Key, childId, index, 0, childInput, edges);
            // The first child links from its parent, later ones from the previous sibling: parent
            // -> 0/0 -> 0/1 -> 0/2.
            edges.Add(new ModuleGraphEdge(previousId ?? id, childId, ModuleGraphEdgeKind.Sequential));

            // A child with no known output passes its own input on to the next child.
            childInput = childNode.OutputShape is { } childOutput
                ? new Shape([.. childOutput])
                : childInput;
            children.Add(childNode);
            previousId = childId;
            index++;
        }

        return new ModuleGraphNode
        {
            Id = id,
            Name = name,
            Type = typeName,
            Arguments = arguments,
            Layer = layer,
            Position = position,
            InputShape = input?.ToArray(),
            OutputShape = output?.ToArray(),
            Children = children,
        };
    }

    private static (Module Module, string Type, IReadOnlyDictionary<string, object> Arguments) Resolve(Module module)
    {
        ModuleSpec? spec = TryDescribe(module);
        if (spec is null)
        {
            return (module, module.GetType().Name, EmptyArguments);
        }

        // A module that is not itself registered but wraps a registered module is shown
        // as the registered one, so its constructor arguments are not lost.
        if (!string.Equals(spec.Type, module.GetType().Name, StringComparison.Ordinal))
        {
            foreach (KeyValuePair<string, Module> child in module.NamedChildren())
            {
                if (string.Equals(child.Value.GetType().Name, spec.Type, StringComparison.Ordinal))
                {
                    // The child is resolved the same way, so a chain of wrappers is followed to
                    // the first one whose type name matches its spec.
                    return Resolve(child.Value);
                }
            }
        }

        return (module, spec.Type, spec.Arguments);
    }

    private static ModuleSpec? TryDescribe(Module module)
    {
        try
        {
            // Only NotSupportedException, thrown for an unregistered type, falls back to the plain
            // type name; any other failure propagates.
            return ModuleRegistry.Describe(module);
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Detached copies of every <see cref="Parameter" />'s value, for rolling back just
    /// the weights. This snapshots only the parameters - buffers and optimizer state
    /// are not captured.
    /// </summary>
    public ParameterSnapshot CaptureParameters()
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        // Only parameter values are cloned; buffers are left out.
        return new ParameterSnapshot(Capture(this.NamedParameterTensors()));
    }

    /// <summary>
    /// Writes a snapshot back in place, keeping every parameter's identity (and so the
    /// optimizer state keyed on it). Every dimension must agree.
    /// </summary>
    public void RestoreParameters(ParameterSnapshot snapshot)
    {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        Restore(this.NamedParameterTensors(), snapshot.Values, nameof(snapshot));
    }

    /// <summary>
    /// Detached copies of the whole state: every parameter and every buffer, under the
    /// qualified names the checkpoint files use.
    /// </summary>
    public StateSnapshot CaptureState()
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        return new StateSnapshot(Capture(this.NamedStateTensors()));
    }

    /// <summary>
    /// Writes a snapshot back in place. A snapshot of one module restores into any
    /// module of the same shape, because the qualified names line up.
    /// </summary>
    public void RestoreState(StateSnapshot snapshot)
    {
        System.ArgumentNullException.ThrowIfNull(snapshot);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        Restore(this.NamedStateTensors(), snapshot.Values, nameof(snapshot));
    }

    private IEnumerable<KeyValuePair<string, Tensor>> NamedParameterTensors() =>
        System.Linq.Enumerable.Select(
            this.NamedParameters(),
            entry => new KeyValuePair<string, Tensor>(entry.Key, entry.Value.Value));

    private IEnumerable<KeyValuePair<string, Tensor>> NamedStateTensors() =>
        System.Linq.Enumerable.Concat(this.NamedParameterTensors(), this.NamedBuffers());

    // Clone never shares memory with its source, so what is returned here survives
    // every later change to the module.
    private static Dictionary<string, Tensor> Capture(System.Collections.Generic.IEnumerable<KeyValuePair<string, Tensor>> entries)
    {
        Dictionary<string, Tensor> values = new(StringComparer.Ordinal);

        try
        {
            foreach (KeyValuePair<string, Tensor> entry in entries)
            {
                // Clone is called per entry; the dictionary only ever holds finished copies, which
                // the catch below can release.
                Tensor snapshot = entry.Value.Clone();

                // The snapshot escapes the calling scope: the caller owns it and must
                // Dispose it, so the enclosing scope must not also claim it.
                DisposeScope.Current?.Detach(snapshot.Handle);
                values.Add(entry.Key, snapshot);
            }
        }
        catch
        {
            // A failure partway through must not orphan the copies already captured;
            // they are not returned, so no caller can free them.
            foreach (Tensor tensor in values.Values)
            {
                tensor.Dispose();
            }

            throw;
        }

        return values;
    }

    private static void Restore(
        IEnumerable<KeyValuePair<string, Tensor>> targets,
        IReadOnlyDictionary<string, Tensor> values,
        string paramName)
    {
        // A missing key or mismatched shape throws partway through, after the earlier targets have
        // been written.
        foreach (KeyValuePair<string, Tensor> target in targets)
        {
            // Every target needs a value, but snapshot entries that match no target are ignored.
            if (!values.TryGetValue(target.Key, out Tensor? value))
            {
                throw new System.ArgumentException(
                    $"The snapshot carries no value for '{target.Key}'.",
                    paramName);
            }

            Tensor destination = target.Value;
            if (!System.Linq.Enumerable.SequenceEqual(value.Shape, destination.Shape))
            {
                throw new System.ArgumentException(
                    $"Shape mismatch for '{target.Key}': target is [{string.Join(", ", destination.Shape)}] "
                    + $"but snapshot is [{string.Join(", ", value.Shape)}].",
                    paramName);
            }

            // Through the destination's content, for the same reason LoadStateDict does:
            // rebinding would decouple the optimizer's state from the live parameter.
            destination.CopyFromInPlace(value);
        }
    }

    /// <summary>
    /// Writes the state dictionary to disk: a single safetensors file, or above
    /// <paramref name="options" />' <see cref="SaveOptions.MaxShardSize" /> a
    /// safetensors index plus shards. <see cref="Load" /> reads either layout from
    /// the same path.
    /// </summary>
    public SaveResult Save(string path, SaveOptions? options = null)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        // Without options the default SaveOptions limit applies; zero or a negative limit is
        // rejected below.
        long maxShardSize = (options ?? new SaveOptions()).MaxShardSize;
        System.ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxShardSize);

        Dictionary<string, Tensor> state = this.StateDict();
        long totalBytes = 0;
        foreach (Tensor tensor in state.Values)
        {
            // Bytes are summed over the whole state: a [1024, 1024] tensor of a 4-byte dtype adds
            // 4,194,304.
            totalBytes += tensor.Count * tensor.Dtype.ByteSize;
        }

        // A total exactly at the limit still goes to a single file.
        if (totalBytes <= maxShardSize)
        {
            Safetensors.Save(state, path);
            return new SaveResult
            {
                Path = path,
                Shards = [path],
                IsSharded = false,
            };
        }

        // The sharded writer names files itself: an index next to the path the caller
        // asked for and shards derived from its stem.
        string outputDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".";
        // "out/model.safetensors" gives the stem "model"; the sharded writer derives the index and
        // shard names from it.
        string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        ShardedSaveResult written = Safetensors.SaveSharded(state, outputDirectory, maxShardSize, baseName);
        return new SaveResult
        {
            Path = written.IndexPath,
            Shards = written.ShardPaths,
            IsSharded = true,
        };
    }

    /// <summary>
    /// Reads a checkpoint from disk into this module. <paramref name="path" /> may name
    /// the single-file form, the index file written for a sharded model, or the base path
    /// originally given to <see cref="Save" /> - the index is then found by its
    /// <c>.safetensors.index.json</c> suffix. With <paramref name="strict" /> set, the
    /// checkpoint's names must equal the module's exactly; every shape must agree in
    /// any case.
    /// </summary>
    public void Load(string path, bool strict = true)
    {
        System.ArgumentNullException.ThrowIfNull(path);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        IReadOnlyDictionary<string, Tensor> state = ReadStateDict(path);
        // The loaded tensors are only sources for in-place copies, so they are released even when
        // LoadStateDict throws.
        try
        {
            // LoadStateDict copies each value in place, so the loaded tensors are
            // released here, whatever the outcome.
            this.LoadStateDict(state, strict);
        }
        finally
        {
            foreach (Tensor tensor in state.Values)
            {
                tensor.Dispose();
            }
        }
    }

    private static IReadOnlyDictionary<string, Tensor> ReadStateDict(string path)
    {
        // The suffix match is ordinal and so case-sensitive.
        if (path.EndsWith(".safetensors.index.json", StringComparison.Ordinal))
        {
            return Safetensors.LoadSharded(path);
        }

        // Any existing file without the index suffix is read as a single safetensors file.
        if (System.IO.File.Exists(path))
        {
            return Safetensors.Load(path);
        }

        string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".";
        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        // "out/model.safetensors" maps to "out/model.safetensors.index.json", the index a sharded
        // Save writes for the same path.
        string indexPath = System.IO.Path.Combine(directory, stem + ".safetensors.index.json");
        return Safetensors.LoadSharded(indexPath);
    }

    // Parameters first, then buffers, keyed by qualified name.
    private Dictionary<string, Tensor> StateDict()
    {
        Dictionary<string, Tensor> values = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, Parameter> entry in this.NamedParameters())
        {
            // Add throws on a duplicate key; Reserve keeps qualified names unique.
            values.Add(entry.Key, entry.Value.Value);
        }

        foreach (KeyValuePair<string, Tensor> entry in this.NamedBuffers())
        {
            values.Add(entry.Key, entry.Value);
        }

        return values;
    }

    /// <summary>
    /// The architecture as data: this module's type, its constructor arguments, and its
    /// sub-modules, recursively. A module can only be described if its type was registered
    /// with <see cref="ModuleRegistry" />; an unregistered type throws
    /// <see cref="NotSupportedException" />.
    /// </summary>
    public ModuleSpec ToSpec() => ModuleRegistry.Describe(this);

    /// <summary>
    /// Builds a new module from a spec, recursing into its children. No parameter is
    /// restored from it - weights travel separately.
    /// </summary>
    public static Module FromSpec(ModuleSpec spec) => ModuleRegistry.Build(spec);

    /// <summary>
    /// A per-module breakdown of the tree: in traversal order, each
    /// module's own parameter and buffer counts and its output shape, with parameter
    /// totals over the whole tree. It never runs a forward pass.
    ///
    /// Shapes are unknown here, since a module does not carry them; use the overload
    /// taking a sample input shape when the children carry enough metadata for
    /// <see cref="OutputShape" /> to succeed.
    /// </summary>
    public ModelSummary Summary(string? name = null) => this.Summarize(null, name);

    /// <summary>
    /// Like <see cref="Summary(string?)" />, propagating a sample input downward and
    /// recording each node's output shape. A node whose subtree never reports a shape
    /// keeps its outputs null and does not advance the shape for siblings after it.
    /// </summary>
    public ModelSummary Summary(Shape sampleInputShape, string? name = null) =>
        this.Summarize(sampleInputShape, name);

    private ModelSummary Summarize(Shape? sampleInputShape, string? name)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);
        List<ModuleSummaryEntry> modules = [];
        Collect(this, string.Empty, 0, sampleInputShape, modules);

        long totalParameterCount = 0;
        long trainableParameterCount = 0;
        foreach (KeyValuePair<string, Parameter> entry in this.NamedParameters())
        {
            Tensor parameter = entry.Value.Value;
            totalParameterCount += parameter.Count;
            if (parameter.RequiresGrad)
            {
                trainableParameterCount += parameter.Count;
            }
        }

        // This is an element count summed over all buffers, not the number of buffers.
        long bufferCount = System.Linq.Enumerable.Sum(
            this.NamedBuffers(), static entry => entry.Value.Count);

        return new ModelSummary
        {
            Name = name ?? this.GetType().Name,
            Modules = modules,
            TotalParameterCount = totalParameterCount,
            TrainableParameterCount = trainableParameterCount,
            BufferCount = bufferCount,
        };
    }

    // Entries are emitted in pre-order: own entry first, then children in registration
    // order. Returns the output shape so the parent can advance it past a child that
    // reported one.
    private static Shape? Collect(
        Module module, string name, int depth, Shape? input, List<ModuleSummaryEntry> into)
    {
        (long parameters, long trainable) = module.OwnParameterCounts();
        Shape? output = TryOutputShape(module, input);
        into.Add(new ModuleSummaryEntry
        {
            Name = name,
            Type = module.GetType().Name,
            Depth = depth,
            ParameterCount = parameters,
            TrainableParameterCount = trainable,
            BufferCount = module.OwnBufferCount(),
            OutputShape = output?.ToArray(),
        });

        Shape? childInput = input;
        foreach (KeyValuePair<string, Module> child in module.NamedChildren())
        {
            // The root's name is empty, so its children appear as "encoder" and grandchildren as
            // "encoder.layer0".
            string childName = name.Length == 0 ? child.Key : $"{name}.{child.Key}";
            Shape? childOutput = Collect(child.Value, childName, depth + 1, childInput, into);
            // A child with no output shape leaves the next sibling with the same input it
            // received.
            childInput = childOutput is { } shape ? shape : childInput;
        }

        return output;
    }

    private static Shape? TryOutputShape(Module module, Shape? input)
    {
        // Without a sample input, no shape is attempted and OutputShape is never called.
        if (input is not { } shape)
        {
            return null;
        }

        try
        {
            return module.OutputShape(shape);
        }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException)
        {
            // Modules with no explicit shape transform must not sink the whole summary.
            return null;
        }
    }

    // This node's own registered state, never its children.
    private (long Parameters, long Trainable) OwnParameterCounts()
    {
        long parameters = 0;
        long trainable = 0;
        foreach (KeyValuePair<string, Parameter> entry in this.parameters.Entries)
        {
            Tensor parameter = entry.Value.Value;
            parameters += parameter.Count;
            if (parameter.RequiresGrad)
            {
                trainable += parameter.Count;
            }
        }

        return (parameters, trainable);
    }

    private long OwnBufferCount() => System.Linq.Enumerable.Sum(
        this.buffers.Entries, static entry => entry.Value.Count);

    /// <summary>
    /// Registry behind a registration helper: a name-keyed dictionary for lookup plus a
    /// separate order list, so iteration follows registration order.
    /// </summary>
    private sealed class NamedRegistry<T>
    {
        private readonly Dictionary<string, T> byName = new(StringComparer.Ordinal);
        private readonly List<string> order = [];

        public IEnumerable<KeyValuePair<string, T>> Entries
        {
            get
            {
                foreach (string name in this.order)
                {
                    // byName and order stay in step: Add appends to both, Remove drops from both,
                    // and Replace changes only the value.
                    yield return new KeyValuePair<string, T>(name, this.byName[name]);
                }
            }
        }

        public void Add(string name, T value)
        {
            // Dictionary.Add throws on a duplicate before the order list is touched, so no stray
            // name is left in it.
            this.byName.Add(name, value);
            this.order.Add(name);
        }

        public T Replace(string name, T value)
        {
            if (!this.byName.TryGetValue(name, out T? old))
            {
                throw new System.ArgumentException($"No entry named '{name}' is registered.", nameof(name));
            }

            this.byName[name] = value;
            return old;
        }

        public T Remove(string name)
        {
            if (!this.byName.Remove(name, out T? value))
            {
                throw new System.ArgumentException($"No entry named '{name}' is registered.", nameof(name));
            }

            // This removes the first matching entry; names are unique, so there is only one.
            this.order.Remove(name);
            return value;
        }

        public bool Contains(string name) => this.byName.ContainsKey(name);
    }

    /// <summary>
    /// One empty dictionary is shared by every node that has no spec.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> EmptyArguments =
        new Dictionary<string, object>(StringComparer.Ordinal);
}
