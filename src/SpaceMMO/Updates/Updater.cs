namespace SpaceMMO.Updates;

/// <summary>
/// Installs each release into a folder of its own under root, so a failed or partial update leaves
/// the versions already installed as they were.
/// </summary>
public sealed class Updater(string root, LauncherSettings settings) : IDisposable {
    // The same limits as the launcher's own downloads: no redirects, a size cap and a time limit,
    // which ends in OperationCanceledException.
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new(settings.Endpoint.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(3), MaxResponseContentBufferSize = 64 << 20 };
    public string GameDirectory(Release release) => Protocol.SafePath(root, release.Version);
    public async Task<Release> Update(IProgress<UpdateProgress> progress, CancellationToken ct, bool scanAndRepair = false) {
        var release = Release.Verify(await Get("latest.json", ct), settings.PublicKey);
        string dir = GameDirectory(release);
        long total = release.Files.Sum(f => f.Size), done = 0;
        foreach (var file in release.Files) {
            string path = Protocol.SafePath(dir, file.Path);
            progress.Report(new($"Checking {file.Path}…", done, total));
            // Without a scan, a file of the right size counts as in place.
            bool present = scanAndRepair ? await Protocol.Matches(path, file.Size, file.Hash, ct) : File.Exists(path) && new FileInfo(path).Length == file.Size;
            if (!present) {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string temp = path + ".download"; long received = done;
                using (var output = File.Create(temp))
                    foreach (var part in file.Parts) {
                        progress.Report(new($"Downloading {file.Path}…", received, total));
                        var bytes = await Get("chunks/" + part.Hash, ct);
                        // Each chunk is checked before it is written, and the whole file before it
                        // takes the file's place.
                        if (bytes.Length != part.Size || Protocol.Hash(bytes) != part.Hash) throw new InvalidDataException($"Download of {file.Path} failed verification.");
                        await output.WriteAsync(bytes, 0, bytes.Length, ct); received += bytes.Length;
                    }
                if (!await Protocol.Matches(temp, file.Size, file.Hash, ct)) throw new InvalidDataException($"{file.Path} failed verification.");
                File.Move(temp, path, true);
            }
            done += file.Size;
        }
        progress.Report(new("Up to date", total, total));
        // Reports are posted to the caller's context; yielding once lets them arrive before the
        // caller's own status does.
        await Task.Yield();
        return release;
    }
    async Task<byte[]> Get(string path, CancellationToken ct) {
        using var response = await http.GetAsync(path, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }
    public void Dispose() => http.Dispose();
}
