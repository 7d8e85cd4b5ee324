// Stand-in for the vendor library's plain fiscal module implementation (no signature) and the base of the country ones.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NorleZo.Common.Exceptions;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation.Implementation.NoFiscalisation
{
    public class TrustedFiscalModuleNoFiscalisation(TrustedFiscalModule module) : IFiscalModulImplementation
    {
        protected TrustedFiscalModule Module { get; } = module;

        public virtual void Sign(Document document, FiscalResponse response)
        {
        }

        public virtual string ActivateGlobalShortId() =>
            throw new NotSupportedException("Global short ids are only supported in Croatia.");

        public void StoreExternalCertificate(Stream pfxStream, string pfxPassword, bool overwrite, string certificateId)
        {
            using var memory = new MemoryStream();
            pfxStream.CopyTo(memory);
            StoreCertificate(memory.ToArray(), pfxPassword, overwrite, certificateId);
        }

        public void DownloadExternalCertificate(string certificateName, bool overwrite, string pfxPassword) =>
            StoreCertificate(Module.Cloud.GetCertificate(certificateName), pfxPassword, overwrite, certificateName);

        /// <summary>Keeps the PKCS#12 file under the client's certificates folder by id, the thumbprint when none is given.</summary>
        void StoreCertificate(byte[] pfx, string pfxPassword, bool overwrite, string certificateId)
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(pfx, pfxPassword);
            var path = Path.Combine(Module.DataDirectory, "certificates", (certificateId ?? certificate.Thumbprint) + ".pfx");
            if (File.Exists(path) && !overwrite)
                throw new FileAlreadyExistsException($"Certificate '{Path.GetFileNameWithoutExtension(path)}' exists already.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, pfx);
        }
    }
}
