/*
 * Saves and loads the tunnel entries, the auto-enable flag and the language pick as one indented
 * JSON file. Saved is the in-memory form, and FileShape and EntryShape mirror the file: Load maps
 * shapes to Entry objects and Save maps them back. Each private key is encrypted with DPAPI before
 * it is written and decrypted again on load. Language reads only the language field and returns
 * null on read or parse errors instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using pelneNor.Tunnels;

namespace pelneNor.Storage;

internal sealed record Saved(IReadOnlyList<Entry> Entries, bool AutoEnable, string? Language = null);

/// <summary>The entries, in %APPDATA%\pelneNor\entries.json.</summary>
internal sealed class Store(string path)
{
    internal string Path { get; } = path;

    private sealed class FileShape
    {
        /// <summary>
        /// Save always writes 1 here, and Load does not check it.
        /// </summary>
        public int Version { get; set; }
        public bool AutoEnable { get; set; }
        public string? Language { get; set; }
        public List<EntryShape> Entries { get; set; } = new();
    }

    private sealed class EntryShape
    {
        public string? Id { get; set; }
        public string? Server { get; set; }
        public int SshPort { get; set; }
        public string? User { get; set; }
        public Direction Direction { get; set; }
        public int LocalPort { get; set; }
        public int RemotePort { get; set; }
        public string? Key { get; set; }
    }

    // DPAPI for the current user, with a fixed entropy: a private key reads back only for this
    // account on this machine.
    private static readonly byte[] Entropy = "pelneNor.PrivateKey.v1"u8.ToArray();

    internal bool Exists => File.Exists(Path);

    internal Saved Load()
    {
        // A missing file throws, and so does content that deserializes to null, such as the bare
        // text null. Decryption errors from Unprotect also pass through to the caller.
        var file = JsonSerializer.Deserialize<FileShape>(File.ReadAllText(Path), Json) ?? throw new InvalidDataException("empty");
        // Missing strings become empty. An entry without an Id gets a fresh 32-character GUID,
        // which reaches the file only on the next Save.
        var entries = file.Entries.Select(e => new Entry(e.Server ?? "", e.SshPort, e.User ?? "",
            e.Direction, e.LocalPort, e.RemotePort, Unprotect(e.Key))
        { Id = string.IsNullOrEmpty(e.Id) ? Guid.NewGuid().ToString("N") : e.Id }).ToList();
        return new Saved(entries, file.AutoEnable, file.Language);
    }

    /// <summary>The language pick alone, or null when there is none or it cannot be read.</summary>
    internal string? Language()
    {
        try
        {
            return Exists
                ? JsonSerializer.Deserialize<FileShape>(File.ReadAllText(Path), Json)?.Language
                : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Save(Saved saved)
    {
        var file = new FileShape
        {
            Version = 1,
            AutoEnable = saved.AutoEnable,
            Language = saved.Language,
            Entries = saved.Entries.Select(e => new EntryShape
            {
                Id = e.Id, Server = e.Server, SshPort = e.SshPort, User = e.User,
                Direction = e.Direction, LocalPort = e.LocalPort, RemotePort = e.RemotePort,
                Key = Protect(e.PrivateKey)
            }).ToList()
        };
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The JSON goes to a sibling .tmp file first, so a failed write leaves the previous
        // entries.json as it was.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, Path, overwrite: true); // atomic
    }

    /// <summary>
    /// Null fields such as an unset Language are left out of the file, and enums like Direction are
    /// written by name rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// An empty key is stored as an empty string rather than being encrypted. Unprotect maps empty
    /// or null back to "", so entries without a key round-trip unchanged.
    /// </summary>
    private static string Protect(string key) => key.Length == 0
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));

    private static string Unprotect(string? blob) => string.IsNullOrEmpty(blob)
        ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser));
}
