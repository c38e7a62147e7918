/*
 * Saves named tensors as one safetensors file and loads them back. Save writes a JSON header
 * giving each tensor's dtype code, shape and byte range, pads it with spaces, prefixes its length,
 * then appends every tensor's values converted through the matching Codes entry. Load parses that
 * header and seeks to each entry's byte range to read its values back as doubles. SaveSharded
 * groups tensors into shard files written by Save and writes an index mapping each name to its
 * file. LoadSharded reads that index, loads each listed shard with Load, and checks that every
 * mapped name was found.
 */
using System.Text.Json;

namespace Axiom.Memory;

/// <summary>
/// Reads and writes named tensors in the safetensors format: an 8-byte little-endian header
/// length, a JSON header giving each tensor's dtype, shape and data offsets, then the raw
/// little-endian data. Large state dictionaries go to numbered shards plus a JSON index.
/// </summary>
public static class Safetensors
{
    /// <summary>
    /// Each row pairs a dtype with its header code and a writer and reader that convert through
    /// double. Bool is written as one byte, 1 or 0, and read back as that byte's value. Save looks
    /// rows up with First, which throws InvalidOperationException for a dtype not listed here.
    /// </summary>
    private static readonly (Dtype Dtype, string Code, Action<BinaryWriter, double> Write, Func<BinaryReader, double> Read)[] Codes =
    [
        (Dtype.Float64, "F64", (writer, value) => writer.Write(value), reader => reader.ReadDouble()),
        (Dtype.Float32, "F32", (writer, value) => writer.Write((float)value), reader => reader.ReadSingle()),
        (Dtype.Float16, "F16", (writer, value) => writer.Write((Half)value), reader => (double)reader.ReadHalf()),
        (Dtype.Int64, "I64", (writer, value) => writer.Write((long)value), reader => reader.ReadInt64()),
        (Dtype.Int8, "I8", (writer, value) => writer.Write((sbyte)value), reader => reader.ReadSByte()),
        (Dtype.Bool, "BOOL", (writer, value) => writer.Write(value != 0d), reader => reader.ReadByte()),
    ];

    /// <summary>Writes the tensors to one safetensors file.</summary>
    /// <param name="state">The tensors by name.</param>
    /// <param name="path">The file to write.</param>
    public static void Save(IReadOnlyDictionary<string, Tensor> state, string path)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(path);
        using var header = new MemoryStream();
        using (var json = new Utf8JsonWriter(header))
        {
            json.WriteStartObject();
            long offset = 0;
            foreach ((string name, Tensor tensor) in state)
            {
                json.WriteStartObject(name);
                // The byte range is the element count times the dtype's byte size. For example, a
                // Float32 tensor of 6 elements at offset 0 spans [0, 24), and the next tensor
                // starts at 24.
                long end = offset + (tensor.Count * tensor.Dtype.ByteSize);
                json.WriteString("dtype", Codes.First(code => code.Dtype == tensor.Dtype).Code);
                WriteArray(json, "shape", tensor.Dims);
                WriteArray(json, "data_offsets", [offset, end]);
                offset = end;
                json.WriteEndObject();
            }

            json.WriteEndObject();
        }

        // The data begins right after the header, so padding the header to a multiple of 8 puts
        // the data start at a multiple of 8 in the file. Space is allowed as trailing JSON
        // whitespace; for example, a 53-byte header gets 3 spaces.
        while (header.Length % 8 != 0)
        {
            header.WriteByte((byte)' ');
        }

        using var writer = new BinaryWriter(File.Create(path));
        // The prefix counts the padding, so Load passes the spaces to the JSON parser along with
        // the header.
        writer.Write((ulong)header.Length);
        header.WriteTo(writer.BaseStream);
        // Values are written in the order state.Values enumerates, which this code relies on
        // matching the order the header loop assigned offsets in.
        foreach (Tensor tensor in state.Values)
        {
            Action<BinaryWriter, double> write = Codes.First(code => code.Dtype == tensor.Dtype).Write;
            foreach (double value in tensor.Data)
            {
                write(writer, value);
            }
        }
    }

    /// <summary>Reads every tensor of a safetensors file, with its dtype, shape and values.</summary>
    /// <param name="path">The file to read.</param>
    public static Dictionary<string, Tensor> Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        using var reader = new BinaryReader(File.OpenRead(path));
        // The checked conversions make a length beyond the long or int range throw
        // OverflowException instead of wrapping.
        long headerLength = checked((long)reader.ReadUInt64());
        using JsonDocument header = JsonDocument.Parse(reader.ReadBytes(checked((int)headerLength)));
        var state = new Dictionary<string, Tensor>(StringComparer.Ordinal);
        foreach (JsonProperty entry in header.RootElement.EnumerateObject())
        {
            // The __metadata__ entry holds no tensor and is skipped.
            if (entry.Name == "__metadata__")
            {
                continue;
            }

            string code = entry.Value.GetProperty("dtype").GetString()!;
            (Dtype dtype, _, _, Func<BinaryReader, double> read) = Array.Find(Codes, pair => pair.Code == code);
            if (dtype is null)
            {
                throw new InvalidDataException($"'{entry.Name}' has the unsupported safetensors dtype {code}.");
            }

            long[] dims = [.. entry.Value.GetProperty("shape").EnumerateArray().Select(dim => dim.GetInt64())];
            long[] offsets = [.. entry.Value.GetProperty("data_offsets").EnumerateArray().Select(at => at.GetInt64())];
            var data = new double[Tensor.ElementCount(dims)];
            // The offsets must be exactly a start and an end whose span equals the element count
            // times the byte size; for example, a shape of [4] in F16 needs a span of 8.
            if (offsets.Length != 2 || offsets[1] - offsets[0] != data.Length * dtype.ByteSize)
            {
                throw new InvalidDataException(
                    $"'{entry.Name}' has data offsets [{string.Join(", ", offsets)}] that do not fit {data.Length} {dtype} values.");
            }

            // The position is absolute: 8 length bytes, then the padded header, then the start
            // offset, so entries can be read in any order.
            reader.BaseStream.Position = 8 + headerLength + offsets[0];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = read(reader);
            }

            // The values are held as doubles while the tensor keeps the declared dtype.
            state.Add(entry.Name, new Tensor(data, dims, dtype));
        }

        return state;
    }

    /// <summary>
    /// Writes the tensors to shards <c>{baseName}-00001-of-0000N.safetensors</c> of at most
    /// <paramref name="maxShardSize"/> bytes of data each (a larger tensor gets a shard of its own,
    /// never split) and the index <c>{baseName}.safetensors.index.json</c> mapping each name to its shard.
    /// </summary>
    /// <param name="state">The tensors by name.</param>
    /// <param name="directory">The directory to write to; created when missing.</param>
    /// <param name="maxShardSize">The most data bytes per shard.</param>
    /// <param name="baseName">The stem of the index and shard file names.</param>
    public static ShardedSaveResult SaveSharded(
        IReadOnlyDictionary<string, Tensor> state, string directory, long maxShardSize, string baseName)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(baseName);
        // The list starts with one empty shard, so an empty state still writes one shard file.
        List<Dictionary<string, Tensor>> shards = [new(StringComparer.Ordinal)];
        long shardBytes = 0, totalBytes = 0;
        foreach ((string name, Tensor tensor) in state)
        {
            long bytes = tensor.Count * tensor.Dtype.ByteSize;
            // A shard is closed only if it already holds a tensor and this tensor would overflow
            // it. With a maximum of 100, tensors of 60, 50, 120 and 10 bytes land in four shards.
            // A tensor larger than the maximum therefore sits alone.
            if (shards[^1].Count > 0 && shardBytes + bytes > maxShardSize)
            {
                shards.Add(new(StringComparer.Ordinal));
                shardBytes = 0;
            }

            shards[^1].Add(name, tensor);
            shardBytes += bytes;
            totalBytes += bytes;
        }

        Directory.CreateDirectory(directory);
        var shardPaths = new List<string>();
        string indexPath = Path.Combine(directory, baseName + ".safetensors.index.json");
        using (FileStream index = File.Create(indexPath))
        using (var json = new Utf8JsonWriter(index, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteStartObject("metadata");
            json.WriteNumber("total_size", totalBytes);
            json.WriteEndObject();
            json.WriteStartObject("weight_map");
            foreach (Dictionary<string, Tensor> shard in shards)
            {
                // Shard numbers are 1-based and zero-padded to five digits, for example
                // model-00002-of-00003.safetensors. Each shard is saved while the index is still
                // being written.
                string file = $"{baseName}-{shardPaths.Count + 1:D5}-of-{shards.Count:D5}.safetensors";
                shardPaths.Add(Path.Combine(directory, file));
                Save(shard, shardPaths[^1]);
                foreach (string name in shard.Keys)
                {
                    json.WriteString(name, file);
                }
            }

            json.WriteEndObject();
            json.WriteEndObject();
        }

        return new ShardedSaveResult { IndexPath = indexPath, ShardPaths = shardPaths };
    }

    /// <summary>Reads every tensor of a sharded checkpoint from the shards its index names.</summary>
    /// <param name="indexPath">The <c>.safetensors.index.json</c> index.</param>
    public static Dictionary<string, Tensor> LoadSharded(string indexPath)
    {
        ArgumentNullException.ThrowIfNull(indexPath);
        using JsonDocument index = JsonDocument.Parse(File.ReadAllBytes(indexPath));
        // Shard names in the index are bare file names, so they are resolved against the index's
        // own directory.
        string directory = Path.GetDirectoryName(Path.GetFullPath(indexPath)) ?? ".";
        Dictionary<string, string> weightMap = index.RootElement.GetProperty("weight_map").EnumerateObject()
            .ToDictionary(entry => entry.Name, entry => entry.Value.GetString()!, StringComparer.Ordinal);
        var state = new Dictionary<string, Tensor>(StringComparer.Ordinal);
        // Each shard file is loaded once, even though many names map to it. A name found in two
        // shards makes Add throw. Tensors that a shard holds but the map does not name are still
        // returned.
        foreach (string file in weightMap.Values.Distinct())
        {
            foreach ((string name, Tensor tensor) in Load(Path.Combine(directory, file)))
            {
                state.Add(name, tensor);
            }
        }

        // Every name the map lists must have been loaded; the first one missing is reported.
        string? missing = weightMap.Keys.FirstOrDefault(name => !state.ContainsKey(name));
        return missing is null
            ? state
            : throw new InvalidDataException($"The index maps '{missing}' to {weightMap[missing]}, which does not hold it.");
    }

    /// <summary>
    /// Writes a named JSON array of integers; it is used for both the shape and the data offsets.
    /// </summary>
    private static void WriteArray(Utf8JsonWriter json, string name, long[] values)
    {
        json.WriteStartArray(name);
        foreach (long value in values)
        {
            json.WriteNumberValue(value);
        }

        json.WriteEndArray();
    }
}
