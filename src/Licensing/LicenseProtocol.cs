using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace TotalScreenCatcher.Licensing;

internal enum LicenseError { None, WrongInstallation, Expired, UnsupportedVersion, Invalid }

/// <summary>
/// The signed payload of a serial; ExpiresUtc null means the licence does not expire.
/// </summary>
internal sealed record LicenseData(string LicenseId, string BuyerName, string InstallationId, int MajorVersion, DateTimeOffset? ExpiresUtc);

internal static class LicenseProtocol
{
    /// <summary>
    /// A serial is "payload.signature", both base64url: the payload is the JSON of LicenseData, the
    /// signature its Ed25519 signature by the seller's private key, checked against publicKeyPem.
    /// </summary>
    public static LicenseError Verify(string token, string publicKeyPem, string installationId, int majorVersion, DateTimeOffset now, out LicenseData? data)
    {
        data = null;
        LicenseData? license;
        try
        {
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return LicenseError.Invalid;
            var payload = Decode(parts[0]);
            var signer = SignerUtilities.GetSigner("Ed25519");
            signer.Init(false, (AsymmetricKeyParameter)new PemReader(new StringReader(publicKeyPem)).ReadObject());
            signer.BlockUpdate(payload, 0, payload.Length);
            if (!signer.VerifySignature(Decode(parts[1]))) return LicenseError.Invalid;
            license = JsonSerializer.Deserialize<LicenseData>(payload);
        }
        catch (Exception) { return LicenseError.Invalid; }
        if (license is not { LicenseId: not null, BuyerName: not null, InstallationId: not null }) return LicenseError.Invalid;
        if (!string.Equals(license.InstallationId, installationId, StringComparison.OrdinalIgnoreCase)) return LicenseError.WrongInstallation;
        if (license.MajorVersion != majorVersion) return LicenseError.UnsupportedVersion;
        if (license.ExpiresUtc <= now) return LicenseError.Expired;
        data = license;
        return LicenseError.None;
    }

    static byte[] Decode(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
}
