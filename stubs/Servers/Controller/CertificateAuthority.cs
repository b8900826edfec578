// Part of the stand-in for the controller (the server that authenticates users and issues tokens
// and VPN certificates), not the product. A CA held in memory: it signs the HTTPS server
// certificate, the VPN certificates and (with its key) the tokens.
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Servers.Controller
{
    public sealed class CertificateAuthority : IDisposable
    {
        private static readonly Oid ClientAuth = new Oid("1.3.6.1.5.5.7.3.2");
        private static readonly Oid ServerAuth = new Oid("1.3.6.1.5.5.7.3.1");

        public X509Certificate2 Certificate { get; }
        public RSA Key { get; }
        public string CertificatePem => Certificate.ExportCertificatePem();
        public string PublicKeyPem => Key.ExportSubjectPublicKeyInfoPem();

        /// <summary>
        /// SHA-256 hex of the certificate DER.
        /// </summary>
        public string Fingerprint => Convert.ToHexString(SHA256.HashData(Certificate.RawData));

        private CertificateAuthority(X509Certificate2 certificate, RSA key)
        {
            Certificate = certificate;
            Key = key;
        }

        public static CertificateAuthority Create(string commonName)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            var now = DateTimeOffset.UtcNow;
            return new CertificateAuthority(request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(10)), key);
        }

        /// <summary>
        /// The HTTPS certificate for CN=localhost, SAN localhost and 127.0.0.1, with its private key.
        /// </summary>
        public X509Certificate2 IssueServerCertificate()
        {
            using var key = RSA.Create(2048);
            var request = NewLeafRequest("CN=localhost", key, ServerAuth);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(san.Build());
            using var certificate = Issue(request, 365).CopyWithPrivateKey(key);
            // A PKCS#12 round trip gives a certificate whose key TLS can use on every platform.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        }

        /// <summary>
        /// A client-auth certificate for CN=username over the given public key, as PEM.
        /// </summary>
        public string IssueClientCertificatePem(string username, RSA publicKey, int lifetimeDays)
        {
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(username);
            var request = new CertificateRequest(subject.Build(), publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            AddLeafExtensions(request, ClientAuth);
            using var certificate = Issue(request, lifetimeDays);
            return certificate.ExportCertificatePem();
        }

        private static CertificateRequest NewLeafRequest(string subject, RSA key, Oid usage)
        {
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            AddLeafExtensions(request, usage);
            return request;
        }

        private static void AddLeafExtensions(CertificateRequest request, Oid usage)
        {
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { usage }, false));
        }

        private X509Certificate2 Issue(CertificateRequest request, int lifetimeDays)
        {
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
            var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
            var notAfter = notBefore.AddDays(lifetimeDays);
            if (notAfter > Certificate.NotAfter)
            {
                notAfter = Certificate.NotAfter;
            }

            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            return request.Create(Certificate, notBefore, notAfter, serial);
        }

        public void Dispose()
        {
            Certificate.Dispose();
            Key.Dispose();
        }
    }
}
