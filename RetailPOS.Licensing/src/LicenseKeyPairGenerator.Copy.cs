using System.Security.Cryptography;

namespace RetailPOS.Licensing;

public static class LicenseKeyPairGenerator
{
    public static KeyPair GenerateNewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The private key is exported in the SEC1 EC form, not PKCS#8, so it must be imported with
        // the matching EC import, not the PKCS#8 one.
        var privateKeyBase64 = Convert.ToBase64String(ecdsa.ExportECPrivateKey());
        // Both methods export the public key as SubjectPublicKeyInfo, so either pair verifies the
        // same way.
        var publicKeyBase64 = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());

        return new KeyPair(privateKeyBase64, publicKeyBase64);
    }

    /// <summary>
    /// Generates a new ECDSA key pair and exports the private key as PKCS#8 (the
    /// format accepted by ECDsa.ImportPkcs8PrivateKey on the control plane).
    /// </summary>
    public static KeyPair GenerateControlPlaneKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The only difference from GenerateNewKeyPair is this PKCS#8 private-key export.
        var privateKeyBase64 = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        var publicKeyBase64 = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());

        return new KeyPair(privateKeyBase64, publicKeyBase64);
    }

    public record KeyPair(string PrivateKeyBase64, string PublicKeyBase64);
}
