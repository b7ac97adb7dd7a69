/*
 * Holds the base64 public key that ReadManifest uses when no publisherKey is passed.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SmeErp.Updater")]
[assembly: InternalsVisibleTo("SmeErp.Tests")]

namespace SmeErp.Core.Licensing;

internal static class LicenseKey
{
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPdq2SRhJ6IuKjQZA42HiHHeJsBxyHnnHKf6ry6MgOdxg0I6U2KUUXI07XuSNdUjCp2xQfPETVaf0peQjCTMcPg==";
}
