namespace Axiom.Memory;

/// <summary>What <see cref="Safetensors.SaveSharded"/> wrote: the index and the shards, in order.</summary>
public sealed record ShardedSaveResult
{
    /// <summary>Gets the path of the <c>.safetensors.index.json</c> index.</summary>
    public required string IndexPath { get; init; }

    /// <summary>Gets the paths of the shard files, in shard order.</summary>
    public required IReadOnlyList<string> ShardPaths { get; init; }
}
