using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Smtp4DevLite;

/// <summary>
/// The certificate the SMTP, POP3 and IMAP servers present for TLS: the PKCS#12 file from the
/// settings, or a self-signed one for the domain name that is made once and kept beside the
/// database.
/// </summary>
internal static class CertificateProvider
{
    private static readonly object Sync = new();

    public static X509Certificate2 LoadOrCreate(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.CertificatePath))
            return new X509Certificate2(settings.CertificatePath, settings.CertificatePassword);
        var path = Path.Combine(PersistentDataStore.DefaultDirectory,
            $"selfsigned-{MakeSafeFileName(settings.DomainName)}.pfx");
        // Three servers may start at once; only one of them makes the file.
        lock (Sync)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(PersistentDataStore.DefaultDirectory);
                File.WriteAllBytes(path, CreateSelfSigned(settings.DomainName));
            }
        }
        return new X509Certificate2(path, string.Empty);
    }

    /// <summary>
    /// A PKCS#12 blob, without a password, holding an RSA key and a certificate for the name that
    /// is valid for ten years from yesterday.
    /// </summary>
    private static byte[] CreateSelfSigned(string domainName)
    {
        var random = new SecureRandom();
        var keys = new RsaKeyPairGenerator();
        keys.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), random, 2048, 80));
        var pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=" + domainName);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
        generator.SetPublicKey(pair.Public);
        generator.AddExtension(X509Extensions.SubjectAlternativeName, false,
            new GeneralNames(new GeneralName(GeneralName.DnsName, domainName)));
        generator.AddExtension(X509Extensions.ExtendedKeyUsage, false,
            new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
        var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry(domainName, new AsymmetricKeyEntry(pair.Private),
            [new X509CertificateEntry(certificate)]);
        using var output = new MemoryStream();
        store.Save(output, [], random);
        return output.ToArray();
    }

    private static string MakeSafeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '_');
        return value;
    }
}
