/*
 * Builds update packages the way the publisher would, signed with a key of the test's own that is
 * passed in as publisherKey, and checks what Verify, ReadManifest and CheckCompatibility accept.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SmeErp.Core.Maintenance;
using Xunit;

namespace SmeErp.Tests;

public sealed class UpdatePackageTests : IDisposable
{
    /// <summary>
    /// The test's own P-256 key signs every package, and PublisherKey hands its public half to
    /// Verify as Base64 SubjectPublicKeyInfo.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string dir = Directory.CreateTempSubdirectory("smeerp-").FullName;
    private readonly byte[] program = Encoding.UTF8.GetBytes("program bytes of the new release");
    private string PublisherKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Uppercase hex of the program's SHA-256; the first Verify test passes it lowercased and still
    /// expects success.
    /// </summary>
    private string ProgramHash => Convert.ToHexString(SHA256.HashData(program));

    public void Dispose() { key.Dispose(); Directory.Delete(dir, true); }

    /// <summary>
    /// The defaults describe the program bytes exactly, so overriding size or sha alone produces a
    /// package whose manifest no longer matches its content.
    /// </summary>
    private string Manifest(string version = "2.4.0", long? size = null, string? sha = null) => JsonSerializer.Serialize(new
    {
        Version = version, Notes = "notes", Sha256 = sha ?? ProgramHash, Size = size ?? program.Length,
        MinVersion = "2.0.0", Runtime = "win-x64", BookSchema = 5,
    });

    private static string SignedJson(byte[] manifest, byte[] signature) =>
        JsonSerializer.Serialize(new { Manifest = Convert.ToBase64String(manifest), Signature = Convert.ToBase64String(signature) });

    private string Package(string? manifest = null, Func<byte[], byte[], string>? release = null, bool extraEntry = false)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest ?? Manifest());
        // The signature covers the UpdatePackage.Domain bytes followed by the exact manifest bytes
        // that are later Base64-embedded, not the manifest alone.
        var signature = key.SignData(Encoding.UTF8.GetBytes(UpdatePackage.Domain).Concat(bytes).ToArray(), HashAlgorithmName.SHA256);
        var file = Path.Combine(dir, Guid.NewGuid() + ".zip");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        // The release hook gets the signed manifest and signature and may swap or alter either
        // before they are written; by default both are written unchanged.
        using (var w = new StreamWriter(zip.CreateEntry("release.json").Open())) w.Write((release ?? SignedJson)(bytes, signature));
        using (var s = zip.CreateEntry("program.zip").Open()) s.Write(program);
        // A third entry is enough for Verify to refuse the package before any manifest check.
        if (extraEntry) zip.CreateEntry("extra.txt");
        return file;
    }

    /// <summary>
    /// Returns the message of the InvalidDataException the action must throw, so tests can compare
    /// refusal reasons.
    /// </summary>
    private static string Refusal(Action verify) => Assert.Throws<InvalidDataException>(verify).Message;

    [Fact]
    public void Verify_returns_the_manifest_and_writes_the_program_bytes()
    {
        using var destination = new MemoryStream();
        var info = UpdatePackage.Verify(Package(), ProgramHash.ToLowerInvariant(), destination, PublisherKey);
        Assert.Equal(("2.4.0", "notes", program.Length, 5), (info.Version, info.Notes, info.Size, info.BookSchema));
        Assert.Equal(program, destination.ToArray());
    }

    [Fact]
    public void Verify_refuses_a_package_whose_signature_does_not_hold()
    {
        // The first package pairs a valid signature with a different manifest; the next flips the
        // last bit of the signature itself.
        Assert.Equal("发布者签名校验失败。", Refusal(() => UpdatePackage.Verify(Package(release: (m, s) => SignedJson(Encoding.UTF8.GetBytes(Manifest("9.0.0")), s)), publisherKey: PublisherKey)));
        Assert.Equal("发布者签名校验失败。", Refusal(() => UpdatePackage.Verify(Package(release: (m, s) => { s[^1] ^= 1; return SignedJson(m, s); }), publisherKey: PublisherKey)));
        // Without publisherKey the built-in publisher key is used, and it does not accept the test key.
        Assert.Equal("发布者签名校验失败。", Refusal(() => UpdatePackage.Verify(Package())));
        // A manifest that is not Base64, with no signature field, gets a different message from a
        // signature that fails.
        Assert.Equal("升级清单或发布者签名无效。", Refusal(() => UpdatePackage.Verify(Package(release: (m, s) => "{\"Manifest\":\"not base64!\"}"), publisherKey: PublisherKey)));
    }

    [Fact]
    public void Verify_refuses_a_package_that_does_not_match_its_manifest()
    {
        Assert.Equal("请选择带有发布者签名的货账达升级包。", Refusal(() => UpdatePackage.Verify(Package(extraEntry: true), publisherKey: PublisherKey)));
        // A size one byte over the program's length gives the mismatch message, while an all-zero
        // digest gives the digest message.
        Assert.Equal("升级包与发布清单不符。", Refusal(() => UpdatePackage.Verify(Package(Manifest(size: program.Length + 1)), publisherKey: PublisherKey)));
        Assert.Equal("程序包摘要校验失败。", Refusal(() => UpdatePackage.Verify(Package(Manifest(sha: new string('0', 64))), publisherKey: PublisherKey)));
        // An expected hash passed by the caller that differs from the package gives the same
        // message as a wrong size.
        Assert.Equal("升级包与发布清单不符。", Refusal(() => UpdatePackage.Verify(Package(), new string('0', 64), publisherKey: PublisherKey)));
    }

    [Fact]
    public void ReadManifest_refuses_an_oversized_or_invalid_manifest()
    {
        // ReadManifest reads a stream directly, and this one has 262,145 zero bytes.
        Assert.Equal("升级清单过大。", Refusal(() => UpdatePackage.ReadManifest(new MemoryStream(new byte[262_145]), PublisherKey)));
        // Each manifest here is properly signed, so only its fields are refused: a version that is
        // not numeric, a size of zero, and a digest too short.
        foreach (var manifest in new[] { Manifest(version: "next"), Manifest(size: 0), Manifest(sha: "abc") })
            Assert.Equal("升级清单的版本、大小或摘要无效。", Refusal(() => UpdatePackage.Verify(Package(manifest), publisherKey: PublisherKey)));
    }

    [Fact]
    public void CheckCompatibility_refuses_what_the_installed_program_cannot_take()
    {
        var release = new ReleaseInfo { Version = "2.4.0", MinVersion = "2.0.0", Runtime = "win-x64", BookSchema = 5 };
        // An equal version is refused, as is 1.9.0, which is below MinVersion 2.0.0; 2.3.0 passes
        // both checks.
        Assert.Equal("升级包版本必须高于当前版本。", Refusal(() => UpdatePackage.CheckCompatibility(release, new Version(2, 4, 0), 5)));
        Assert.Equal("当前版本不满足升级包要求的最低前置版本。", Refusal(() => UpdatePackage.CheckCompatibility(release, new Version(1, 9, 0), 5)));
        // This machine is not Windows, so a release that passes both version checks stops here.
        Assert.Equal("升级包不适用于当前 Windows 运行架构。", Refusal(() => UpdatePackage.CheckCompatibility(release, new Version(2, 3, 0), 5)));
    }
}
