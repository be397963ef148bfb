namespace pelneNor.Tunnels;

/// <summary>
/// The host keys remembered per server, in OpenSSH's known_hosts format: "host type base64" for
/// port 22, "[host]:port type base64" otherwise. A key is held as "type base64".
/// </summary>
internal static class KnownHosts
{
    internal static List<string> RememberedKeys(string path, string server, int port)
    {
        // No file yet means nothing is remembered.
        if (!File.Exists(path)) return [];
        string name = Name(server, port);
        var keys = new List<string>();
        foreach (string line in File.ReadAllLines(path))
        {
            // Markers such as @revoked and hashed names are OpenSSH's business, not this list's.
            string[] fields = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3 || fields[0].StartsWith('#') || fields[0].StartsWith('@')) continue;
            if (fields[0].Split(',').Contains(name, StringComparer.OrdinalIgnoreCase))
                keys.Add(fields[1] + " " + fields[2]);
        }
        return keys;
    }

    internal static bool IsRemembered(List<string> keys, string key) => keys.Contains(Strip(key), StringComparer.Ordinal);

    internal static string? Remembered(string path, string server, int port) => RememberedKeys(path, server, port).FirstOrDefault();

    internal static void Remember(string path, string server, int port, string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.AppendAllText(path, Name(server, port) + " " + Strip(key) + "\n");
    }

    /// <summary>The presented key takes the place of every key remembered for that host.</summary>
    internal static void Trust(string path, HostKeyChange change)
    {
        string name = Name(change.Server, change.Port);
        var kept = File.Exists(path)
            ? File.ReadAllLines(path).Where(line =>
            {
                string[] fields = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return fields.Length < 3 || !fields[0].Split(',').Contains(name, StringComparer.OrdinalIgnoreCase);
            }).ToList()
            : [];
        kept.Add(name + " " + Strip(change.PresentedKey));
        File.WriteAllText(path, string.Join("\n", kept) + "\n");
    }

    static string Name(string server, int port) => port is 22 ? server : $"[{server}]:{port}";

    // Only the type and the key count; a comment after them does not.
    static string Strip(string key) => string.Join(" ", key.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));
}
