using System.Text.Json;
using pelneNor.App;

namespace pelneNor.Storage;

/// <summary>
/// What happened to the last update: which version was last tried, and which of those failed.
/// </summary>
internal sealed class UpdateRecord
{
    private static UpdateRecord? _current;
    private static readonly object Lock = new();

    private static string Path => System.IO.Path.Combine(AppInfo.DataDir, "update.json");

    /// <summary>What this exe knows about the last attempt; empty when there has been none.</summary>
    internal static UpdateRecord Current
    {
        // Loaded once per process under the lock; later changes to the file by another process are
        // not seen.
        get { lock (Lock) return _current ??= Load(); }
    }

    /// <summary>The last version tried.</summary>
    public string? Attempted { get; set; }

    /// <summary>The version that didn't take.</summary>
    public string? Failed { get; set; }

    /// <summary>Records it in memory and then on disk, so every caller in the process sees the one answer.</summary>
    internal static void Save(UpdateRecord record)
    {
        lock (Lock)
        {
            // Memory is updated before the disk write, so callers see the new record even when
            // writing fails.
            _current = record;
            try
            {
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(record));
                File.Move(tmp, Path, overwrite: true); // atomic - a reader never sees a half-written file
            }
            catch (IOException) { }              // the record is a hint
            catch (UnauthorizedAccessException) { }
        }
    }

    private static UpdateRecord Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a literal null, all become an empty
            // record rather than an error.
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(Path)) ?? new UpdateRecord()
                : new UpdateRecord();
        }
        catch (Exception x) when (x is JsonException or IOException or UnauthorizedAccessException)
        {
            return new UpdateRecord();
        }
    }
}
