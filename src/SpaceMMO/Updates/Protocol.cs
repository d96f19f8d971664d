using System.Security.Cryptography;

namespace SpaceMMO.Updates;

/// <summary>
/// Hashing, path and file rules shared by the game updater, the launcher's self-update and the
/// patch server.
/// </summary>
public static class Protocol {
    /// <summary>SHA-256 in lower-case hex, which is also a chunk's name on the server.</summary>
    public static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(bytes)); }
    /// <summary>True only for a file of that length and hash; hashes off the UI thread.</summary>
    public static Task<bool> Matches(string path, long size, string hash, CancellationToken ct) => Task.Run(() => {
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        using var sha = SHA256.Create(); using var input = File.OpenRead(path);
        return Hex(sha.ComputeHash(input)) == hash;
    }, ct);
    /// <summary>The full path of name inside root; a name that leads out of root is refused.</summary>
    public static string SafePath(string root, string name) {
        string inside = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, full = Path.GetFullPath(Path.Combine(inside, name));
        return full.Length > inside.Length && full.StartsWith(inside, StringComparison.OrdinalIgnoreCase) ? full : throw new InvalidDataException($"Path leaves its folder: {name}");
    }
    /// <summary>Writes beside path and moves the result over it, so no reader sees half a file.</summary>
    public static void AtomicWrite(string path, byte[] bytes) { File.WriteAllBytes(path + ".tmp", bytes); File.Move(path + ".tmp", path, true); }
    static string Hex(byte[] digest) => string.Concat(digest.Select(b => b.ToString("x2")));
}
