namespace Axiom.NN;

using System.Diagnostics.CodeAnalysis;
using Axiom.Memory;

/// <summary>
/// Outcome of <see cref="Module.Save"/>: <see cref="Path"/> is the file to load — for a
/// monolithic bundle the caller's path, the file it produced; for a sharded save the
/// <c>.safetensors.index.json</c> sidecar sitting next to the numbered shard files.
/// </summary>
public sealed record SaveResult
{
    /// <summary>The checkpoint path to load: the single file, or the index of a sharded save.</summary>
    public required string Path { get; init; }

    /// <summary>
    /// The complete parameter+buffer byte partition, in shard order: one file for a
    /// monolithic save, the partition's numbered shards for a sharded save. Every listed
    /// shard exists on disk.
    /// </summary>
    public required IReadOnlyList<string> Shards { get; init; }

    /// <summary>Whether the bundle was written across more than one shard.</summary>
    public required bool IsSharded { get; init; }

    /// <summary>Number of parameter/buffer shards written.</summary>
    public int ShardCount => Shards.Count;
}
