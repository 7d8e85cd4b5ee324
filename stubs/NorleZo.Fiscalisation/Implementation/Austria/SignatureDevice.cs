// Stand-in for the Austrian signature device (a device): a software P-256 key with a self-signed certificate per client.
using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorleZo.Fiscalisation.Implementation.Austria
{
    public class SignatureDevice
    {
        public SignatureDevice(string directory)
        {
            var path = Path.Combine(directory, "signatureDevice.pfx");
            if (!File.Exists(path))
            {
                using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                using var certificate = new CertificateRequest("CN=Signature device", key, HashAlgorithmName.SHA256)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12));
            }
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }

        public X509Certificate2 Certificate { get; }

        public string CertificateSerial => Certificate.SerialNumber;

        /// <summary>Signs the payload as ES256 JWS in compact form.</summary>
        public string SignJws(string payload)
        {
            var signingInput = Base64Url.EncodeToString("{\"alg\":\"ES256\"}"u8) + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload));
            using var key = Certificate.GetECDsaPrivateKey();
            return signingInput + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256));
        }

        /// <summary>Whether the compact JWS carries a valid signature of this device; false for anything malformed.</summary>
        public bool VerifyJws(string jws)
        {
            try
            {
                var lastDot = jws.LastIndexOf('.');
                using var key = Certificate.GetECDsaPublicKey();
                return key.VerifyData(Encoding.ASCII.GetBytes(jws[..lastDot]), Base64Url.DecodeFromChars(jws.AsSpan(lastDot + 1)), HashAlgorithmName.SHA256);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
