namespace Taltenor.Core.Preferences;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The shared preferences store, kept in one JSON file. Each save writes the whole file to a
/// sibling and moves it over the original, so a reader never sees a half-written file.
/// </summary>
public sealed class TaltenorDefaults
{
    public const string SuiteName = "co.taltenor.shared";
    public const string DebugSuiteName = "co.taltenor.shared.dev";

    private readonly string _path;
    /// <summary>
    /// Guards _values and every file write, so saves from one instance never overlap. Separate
    /// instances or processes on the same path are not coordinated.
    /// </summary>
    private readonly object _gate = new();
    private JsonObject _values;

    public TaltenorDefaults(string path)
    {
        _path = path;
        _values = Read(path);
    }

    public static string DefaultPath(string suiteName)
        => Path.Combine(Core.App.AppDataFolder.Root, suiteName + ".json");

    public string FilePath => _path;

    public bool Contains(string key)
    {
        lock (_gate)
        {
            return _values.ContainsKey(key);
        }
    }

    /// <summary>
    /// Reads one value. A value of the wrong type simply reads as the default for T.
    /// </summary>
    public T? Get<T>(string key, JsonSerializerOptions? options = null)
    {
        lock (_gate)
        {
            // A missing key and a stored JSON null both read as default.
            if (!_values.TryGetPropertyValue(key, out var node) || node is null)
            {
                return default;
            }
            // A value of the wrong shape throws one of the two exceptions below, and both map to
            // default. For example, GetBool on a stored string gives false.
            try
            {
                return node.Deserialize<T>(options);
            }
            catch (JsonException)
            {
                return default;
            }
            catch (InvalidOperationException)
            {
                return default;
            }
        }
    }

    public string? GetString(string key) => Get<string>(key);
    /// <summary>
    /// Absent and wrong-typed values read as false or 0, the same as a stored false or 0. Use
    /// Contains to tell them apart.
    /// </summary>
    public bool GetBool(string key) => Get<bool?>(key) ?? false;
    public double GetDouble(string key) => Get<double?>(key) ?? 0;
    public long GetInteger(string key) => Get<long?>(key) ?? 0;

    public void Set<T>(string key, T? value, JsonSerializerOptions? options = null)
    {
        lock (_gate)
        {
            // A null value, or one that serializes to JSON null, removes the key instead of
            // storing null. Every Set writes the file, even when the value is unchanged.
            JsonNode? node = value is null ? null : JsonSerializer.SerializeToNode(value, options);
            if (node is null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = node;
            }
            // The in-memory change is already made, so if saving throws, memory and file differ
            // until the next successful save.
            Save();
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            // Saves only when the key actually existed.
            if (_values.Remove(key))
            {
                Save();
            }
        }
    }

    private void Save()
    {
        var folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        // A fixed ".tmp" sibling. A leftover one from an interrupted save is simply overwritten.
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(
            _values, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _path, overwrite: true);
    }

    private static JsonObject Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new JsonObject();
            }
            // A file whose top-level JSON is not an object, such as an array, also reads as empty.
            return JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject ?? new JsonObject();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable defaults are treated as empty rather than as a reason to stop the app
            // from starting; the next save replaces the file with a valid one.
            return new JsonObject();
        }
    }
}
