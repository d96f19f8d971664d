using System.Security.Cryptography;
using System.Text.Json;

namespace SpaceMMO.Updates;

/// <summary>launcher.json beside the launcher: the patch server's base address and its public key.</summary>
public sealed record LauncherSettings(string Endpoint, string PublicKey);
public sealed record UpdateProgress(string Message, long Done, long Total);
/// <summary>One chunk of a file, served as chunks/&lt;hash&gt;.</summary>
public sealed record Part(string Hash, int Size);
public sealed record GameFile(string Path, long Size, string Hash, List<Part> Parts);
public sealed record LauncherRelease(long Sequence, long Size, string Hash, List<Part> Parts) {
    public static LauncherRelease Verify(byte[] envelope, string publicKey) => Envelope.Open<LauncherRelease>(envelope, publicKey);
}
public sealed record Release(string Version, string Notes, List<GameFile> Files) {
    public static Release Verify(byte[] envelope, string publicKey) => Envelope.Open<Release>(envelope, publicKey);
}
/// <summary>
/// A signed description: its UTF-8 JSON and an RSA PKCS#1 v1.5 SHA-256 signature of those bytes,
/// both in base64. The public key is in .NET's XML form.
/// </summary>
public sealed record Envelope(string Payload, string Signature) {
    public static T Open<T>(byte[] envelope, string publicKey) {
        var signed = JsonSerializer.Deserialize<Envelope>(envelope) ?? throw new InvalidDataException("Empty release description.");
        byte[] payload = Convert.FromBase64String(signed.Payload);
        using var rsa = RSA.Create(); rsa.FromXmlString(publicKey);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The release description is not signed by the patch server.");
        return JsonSerializer.Deserialize<T>(payload) ?? throw new InvalidDataException("Empty release description.");
    }
}
