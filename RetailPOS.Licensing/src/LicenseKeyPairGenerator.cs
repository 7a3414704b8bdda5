/*
 * Creates P-256 ECDSA keypairs as Base64 strings. The public half is SubjectPublicKeyInfo, the
 * form LicenseValidator imports, and the two methods differ only in how the private key is
 * encoded.
 */
using System.Security.Cryptography;

namespace RetailPOS.Licensing;

public static class LicenseKeyPairGenerator
{
    public record KeyPair(string PrivateKeyBase64, string PublicKeyBase64);

    /// <summary>Keypair with an EC private key.</summary>
    public static KeyPair GenerateNewKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // SEC1 ECPrivateKey bytes, the form LicenseSigner.CreateLicenseKey reads with
        // ImportECPrivateKey.
        var privateKey = Convert.ToBase64String(ecdsa.ExportECPrivateKey());
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        return new KeyPair(privateKey, publicKey);
    }

    /// <summary>Control-plane keypair with a PKCS#8 private key.</summary>
    public static KeyPair GenerateControlPlaneKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // PKCS#8 wraps the same EC key in a generic envelope.
        var privateKey = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        return new KeyPair(privateKey, publicKey);
    }
}
