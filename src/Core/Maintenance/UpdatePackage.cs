/*
 * Checks a signed update package before anything is installed. Verify requires a zip holding
 * exactly release.json and program.zip. It passes release.json to ReadManifest, which checks an
 * ECDSA signature over the domain prefix plus the manifest bytes and then the basic fields. Verify
 * then streams program.zip through SHA-256 and compares its length and digest with the manifest.
 * CheckCompatibility is a separate call that takes the installed version and data-structure
 * number.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SmeErp.Core.Licensing;

namespace SmeErp.Core.Maintenance;

/// <summary>
/// Filled with default serializer options, so JSON names must match these property names exactly.
/// Omitted fields keep these initializers: a manifest without MinBookSchema is checked against 1.
/// </summary>
public sealed class ReleaseInfo
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string MinVersion { get; set; } = "";
    public string Runtime { get; set; } = "";
    public string MinWindowsVersion { get; set; } = "10.0";
    public DateTime Date { get; set; }
    public long Size { get; set; }
    public int BookSchema { get; set; }
    public int MinBookSchema { get; set; } = 1;
    public string Os { get; set; } = "Windows 10 / 11 x64";
}

internal static class UpdatePackage
{
    // 公网升级清单由货账达发布者私钥签名，并使用单独的升级域分离字符串。
    internal const string Domain = "HuoZhangDa/update/v1\0";
    /// <summary>
    /// Both fields are base64, and the signature covers the decoded Manifest bytes, not this JSON
    /// text.
    /// </summary>
    private sealed record SignedManifest
    {
        [JsonPropertyName("Manifest")] public string Manifest { get; init; } = "";
        [JsonPropertyName("Signature")] public string Signature { get; init; } = "";
    }

    internal static ReleaseInfo ReadManifest(Stream stream, string? publisherKey = null)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int n;
        while ((n = stream.Read(chunk)) is not 0)
        {
            // The limit is tested before each write, so exactly 262,144 bytes are accepted and one
            // byte more is rejected.
            if (buffer.Length + n > 262_144) throw new InvalidDataException("升级清单过大。");
            buffer.Write(chunk, 0, n);
        }
        try
        {
            var signed = JsonSerializer.Deserialize<SignedManifest>(buffer.ToArray())
                ?? throw new InvalidDataException("缺少发布者签名。");
            var manifest = Convert.FromBase64String(signed.Manifest);
            var signature = Convert.FromBase64String(signed.Signature);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publisherKey ?? LicenseKey.PublicKey), out _);
            // The signed data is the UTF-8 domain string, including its trailing NUL, followed
            // directly by the raw manifest bytes.
            var signedBytes = System.Text.Encoding.UTF8.GetBytes(Domain).Concat(manifest).ToArray();
            if (!key.VerifyData(signedBytes, signature, HashAlgorithmName.SHA256))
                throw new InvalidDataException("发布者签名校验失败。");
            var release = JsonSerializer.Deserialize<ReleaseInfo>(manifest) ?? throw new InvalidDataException("升级清单为空。");
            // Sha256 must be exactly 64 hex characters, two per byte of a SHA-256 digest.
            if (!Version.TryParse(release.Version, out _) || release.Size <= 0 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("升级清单的版本、大小或摘要无效。");
            return release;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or ArgumentException)
        {
            // Decoding, key and JSON errors become one InvalidDataException. InvalidDataException
            // thrown inside the try does not match the filter and passes through unchanged.
            throw new InvalidDataException("升级清单或发布者签名无效。", ex);
        }
    }

    internal static void CheckCompatibility(ReleaseInfo release, Version installed, int installedSchema)
    {
        // Only a strictly newer release passes: installed 2.3.0 against release 2.3.0 throws.
        if (!Version.TryParse(release.Version, out var targetVersion) || targetVersion <= installed)
            throw new InvalidDataException("升级包版本必须高于当前版本。");
        if (release.MinVersion.Length > 0)
            if (!Version.TryParse(release.MinVersion, out var min) || installed < min)
                throw new InvalidDataException("当前版本不满足升级包要求的最低前置版本。");
        // X64 becomes "x64", so an x64 process needs Runtime "win-x64".
        var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        // A string such as "10.0" leaves Build and Revision at -1, so they are clamped to 0 before
        // the OS check. A major version below 10 is rejected outright.
        if (!Version.TryParse(release.MinWindowsVersion, out var minOs) || minOs.Major < 10 ||
            !OperatingSystem.IsWindowsVersionAtLeast(minOs.Major, minOs.Minor, Math.Max(0, minOs.Build), Math.Max(0, minOs.Revision)) ||
            release.Runtime != $"win-{arch}" || !release.Os.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("升级包不适用于当前 Windows 运行架构。");
        // The installed number must lie between MinBookSchema and BookSchema: with 3 and 6,
        // installed 5 passes while 2 or 7 throws.
        if (release.MinBookSchema < 1 || installedSchema < release.MinBookSchema || release.BookSchema < installedSchema)
            throw new InvalidDataException("升级包的账套结构兼容范围不包含本机版本。");
    }

    /// <summary>
    /// A null or empty expectedHash skips that comparison. destination receives bytes as they are
    /// hashed, so its content should be used only when Verify returns without throwing.
    /// </summary>
    internal static ReleaseInfo Verify(string file, string? expectedHash = null, Stream? destination = null, string? publisherKey = null)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
        var manifestEntry = zip.GetEntry("release.json");
        var programEntry = zip.GetEntry("program.zip");
        if (zip.Entries.Count != 2 || manifestEntry is null || programEntry is null) throw new InvalidDataException("请选择带有发布者签名的货账达升级包。");
        using var manifestStream = manifestEntry.Open();
        var release = ReadManifest(manifestStream, publisherKey);
        // && binds tighter than ||, so this throws on any length mismatch, and on a hash mismatch
        // only when expectedHash is given.
        if (programEntry.Length != release.Size || !string.IsNullOrEmpty(expectedHash) && !release.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("升级包与发布清单不符。");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var ps = programEntry.Open();
        var buffer = new byte[81920];
        long total = 0; int n;
        while ((n = ps.Read(buffer)) > 0)
        {
            // Reading stops once the running total passes the declared size, so an oversized entry
            // is not read to its end.
            total += n; if (total > release.Size) throw new InvalidDataException("程序包大小与清单不符。");
            hash.AppendData(buffer, 0, n); destination?.Write(buffer, 0, n);
        }
        if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("程序包摘要校验失败。");
        return release;
    }
}
