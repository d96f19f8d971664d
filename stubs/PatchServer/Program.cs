// Stand-in for the game's patch server, which this machine lacks. It publishes a game folder and a
// launcher exe into a content folder as signed releases (files cut into chunks stored as
// chunks/<hash>, descriptions signed with signing-key.xml beside it) and serves that folder over
// HTTP on 127.0.0.1 until stopped.
//   PatchServer <content> [game <folder> <version> <notes>] [launcher <exe> <sequence>] [serve <port>]
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using SpaceMMO.Updates;

namespace SpaceMMO.PatchServer;

public sealed class PatchServer : IDisposable {
    const int ChunkSize = 256 * 1024;
    readonly HttpListener listener = new();
    readonly string content;
    public PatchServer(string content, int port = 8080) {
        this.content = content;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        _ = Serve();
    }
    static void Main(string[] args) {
        for (int i = 1; i < args.Length; i++)
            switch (args[i]) {
                case "game": PublishGame(args[0], args[++i], args[++i], args[++i]); break;
                case "launcher": PublishLauncher(args[0], args[++i], long.Parse(args[++i])); break;
                case "serve":
                    using (new PatchServer(args[0], int.Parse(args[++i]))) { Console.WriteLine($"Serving {args[0]} on port {args[i]}"); Thread.Sleep(Timeout.Infinite); }
                    break;
                default: throw new ArgumentException($"Unknown command {args[i]}");
            }
    }
    public static void PublishGame(string content, string folder, string version, string notes) {
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(path => {
            var bytes = File.ReadAllBytes(path);
            return new GameFile(path.Substring(folder.TrimEnd('/', '\\').Length + 1).Replace('\\', '/'), bytes.Length, Protocol.Hash(bytes), Store(content, bytes));
        }).ToList();
        Sign(content, "latest.json", new Release(version, notes, files));
    }
    public static void PublishLauncher(string content, string exe, long sequence) {
        var bytes = File.ReadAllBytes(exe);
        Sign(content, "launcher-latest.json", new LauncherRelease(sequence, bytes.Length, Protocol.Hash(bytes), Store(content, bytes)));
    }
    static List<Part> Store(string content, byte[] bytes) {
        Directory.CreateDirectory(Path.Combine(content, "chunks"));
        List<Part> parts = new();
        for (int at = 0; at < bytes.Length; at += ChunkSize) {
            var chunk = new byte[Math.Min(ChunkSize, bytes.Length - at)];
            Array.Copy(bytes, at, chunk, 0, chunk.Length);
            string hash = Protocol.Hash(chunk);
            Protocol.AtomicWrite(Path.Combine(content, "chunks", hash), chunk); parts.Add(new(hash, chunk.Length));
        }
        return parts;
    }
    static void Sign<T>(string content, string name, T release) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release);
        using var rsa = RSA.Create(); rsa.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signing-key.xml")));
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Protocol.AtomicWrite(Path.Combine(content, name), JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature))));
    }
    // Answers GET with the file under content, and 404 for anything else.
    async Task Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            using var response = context.Response;
            try {
                var path = Protocol.SafePath(content, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                if (context.Request.HttpMethod != "GET" || !File.Exists(path)) { response.StatusCode = 404; continue; }
                var bytes = File.ReadAllBytes(path);
                response.ContentLength64 = bytes.Length; response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (InvalidDataException) { response.StatusCode = 404; }
        }
    }
    public void Dispose() => listener.Close();
}
