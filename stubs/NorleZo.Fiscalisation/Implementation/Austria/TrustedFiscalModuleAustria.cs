// Stand-in for the vendor library's Austrian (RKSV) fiscal module implementation, its DEP export and models.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using NorleZo.Common.Utils;
using NorleZo.Fiscalisation.Implementation.Austria.FonService;
using NorleZo.Fiscalisation.Implementation.Austria.Model;
using NorleZo.Fiscalisation.Implementation.NoFiscalisation;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation.Implementation.Austria
{
    public static class RevenueEncryption
    {
        public static string GenerateBase64Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>
        /// AES-256-CTR of the turnover counter (8 bytes, big endian); the IV is the first 16 bytes of
        /// SHA-256 over cash register id and receipt number.
        /// </summary>
        public static string EncryptTurnoverCounter(long turnoverCounter, string cashRegisterId, string receiptNumber, string base64Key)
        {
            var iv = SHA256.HashData(Encoding.UTF8.GetBytes(cashRegisterId + receiptNumber))[..16];
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(base64Key);
            var keyStream = aes.EncryptEcb(iv, PaddingMode.None);
            var counter = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(counter, turnoverCounter);
            return Convert.ToBase64String(counter.Select((b, i) => (byte)(b ^ keyStream[i])).ToArray());
        }
    }

    /// <summary>Signs every document as RKSV receipt and talks to FinanzOnline about device and cash register.</summary>
    public class TrustedFiscalModuleAustria : TrustedFiscalModuleNoFiscalisation
    {
        class Receipt
        {
            public DocumentType DocumentType { get; set; }
            public DateTimeOffset DocumentDate { get; set; }
            public string Jws { get; set; }
        }

        readonly SignatureDevice _signatureDevice;
        readonly FonService.FonService _fonService;
        readonly List<Receipt> _receipts;
        readonly string _receiptsPath;

        public TrustedFiscalModuleAustria(TrustedFiscalModule module) : base(module)
        {
            _signatureDevice = new SignatureDevice(module.DataDirectory);
            _fonService = new FonService.FonService(module.DataDirectory);
            _receiptsPath = Path.Combine(module.DataDirectory, "receipts.json");
            _receipts = File.Exists(_receiptsPath) ? JsonHelper.ReadFile<List<Receipt>>(_receiptsPath) : [];
        }

        string CashRegisterRegistration => "CashRegister/" + Module.GetUniqueCashRegisterId();

        static string CertificateRegistration(string certificateSerial) => "SignatureDevice/" + certificateSerial;

        public override void Sign(Document document, FiscalResponse response)
        {
            var aesKey = (Module.FiscalClient.FiscalModulImplementationConfiguration as ClientConfigurationAustria)?.AesKey;
            if (string.IsNullOrEmpty(aesKey))
                throw new InvalidOperationException($"The client has no AES key: create it with POST /api/v1/management/austria/{Module.UniqueClientId}/aes.");
            var cashRegisterId = Module.GetUniqueCashRegisterId();
            var receiptNumber = document.FiscalNumber.ToString();
            var chainValue = SHA256.HashData(Encoding.UTF8.GetBytes(_receipts.LastOrDefault()?.Jws ?? cashRegisterId))[..8];
            // Bookings, null receipts and closings are no turnover, so the counter stays 0.
            var turnoverCounter = RevenueEncryption.EncryptTurnoverCounter(0, cashRegisterId, receiptNumber, aesKey);
            var date = document.DocumentDate.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            response.Signature = _signatureDevice.SignJws(
                $"_R1-AT0_{cashRegisterId}_{receiptNumber}_{date}_0,00_0,00_0,00_0,00_0,00_{turnoverCounter}_{_signatureDevice.CertificateSerial}_{Convert.ToBase64String(chainValue)}");
            _receipts.Add(new Receipt { DocumentType = document.DocumentType, DocumentDate = document.DocumentDate, Jws = response.Signature });
            JsonHelper.WriteFile(_receiptsPath, _receipts);
        }

        IEnumerable<string> ReceiptsBetween(DateTime? fromDate, DateTime? tillDate, bool monthOnly = false) => _receipts
            .Where(r => (!monthOnly || r.DocumentType == DocumentType.EndOfMonth)
                && (fromDate == null || r.DocumentDate.Date >= fromDate.Value.Date) && (tillDate == null || r.DocumentDate.Date <= tillDate.Value.Date))
            .Select(r => r.Jws);

        public string GetStartReceipt() => _receipts.FirstOrDefault()?.Jws ?? throw new KeyNotFoundException("No receipt was signed yet.");

        public List<string> GetMonthReceipts(DateTime? fromDate, DateTime? tillDate) => ReceiptsBetween(fromDate, tillDate, true).ToList();

        public Dep.Dep ExportDep(DateTime fromDate, DateTime tillDate) => new()
        {
            BelegeGruppe =
            [
                new Dep.DepGroup
                {
                    Signaturzertifikat = Convert.ToBase64String(_signatureDevice.Certificate.RawData),
                    BelegeKompakt = ReceiptsBetween(fromDate, tillDate).ToList(),
                },
            ],
        };

        /// <summary>Writes the receipts between the dates (whole days), one JWS a line.</summary>
        public void ExportDep131(DateTime fromDate, DateTime tillDate, Stream stream)
        {
            using var writer = new StreamWriter(stream, leaveOpen: true);
            foreach (var jws in ReceiptsBetween(fromDate, tillDate))
                writer.WriteLine(jws);
        }

        /// <summary>The device certificates with their FinanzOnline state; only the unregistered ones when registerIfNot.</summary>
        public List<SignatureDeviceActivated> GetSecurityCertificatesActivated(bool registerIfNot) =>
            new[] { _signatureDevice.CertificateSerial }
                .Where(serial => !registerIfNot || !_fonService.IsRegistered(CertificateRegistration(serial)))
                .Select(serial => new SignatureDeviceActivated { CertificateSerial = serial, Activated = _fonService.IsInOperation(CertificateRegistration(serial)) })
                .ToList();

        public bool RegisterSecurityCertificate(string certificateSerial) =>
            _fonService.Register(CertificateRegistration(certificateSerial ?? _signatureDevice.CertificateSerial));

        public bool UnRegisterSecurityCertificate(SecurityCertificateDropoutReason reason, string certificateSerial) =>
            _fonService.Dropout(CertificateRegistration(certificateSerial ?? _signatureDevice.CertificateSerial), reason, DateTime.Now);

        public bool RecommissioningSecurityCertificate(DateTime recommissionDate, string certificateSerial, bool useConfiguration) =>
            _fonService.Recommission(CertificateRegistration(certificateSerial ?? _signatureDevice.CertificateSerial), recommissionDate);

        public bool GetCashRegisterActivated(bool expectedResponse) => _fonService.IsInOperation(CashRegisterRegistration) == expectedResponse;

        public bool RegisterCashRegister() => _fonService.Register(CashRegisterRegistration);

        public bool UnregisterCashRegister(CashRegisterDropoutReason? reason, DateTime? fromDate) =>
            _fonService.Dropout(CashRegisterRegistration, reason, fromDate);

        public bool RecommissioningCashRegister(DateTime recommissionDate) => _fonService.Recommission(CashRegisterRegistration, recommissionDate);

        /// <summary>Whether the receipt verifies with a device certificate in operation on a cash register in operation.</summary>
        public bool CheckDocumentValidatedOnFon(string jws) =>
            _fonService.IsInOperation(CertificateRegistration(_signatureDevice.CertificateSerial))
            && _fonService.IsInOperation(CashRegisterRegistration) && _signatureDevice.VerifyJws(jws);

        public bool CheckLastSignedDocumentValidatedOnFon() => _receipts.Count > 0 && CheckDocumentValidatedOnFon(_receipts[^1].Jws);
    }
}

namespace NorleZo.Fiscalisation.Implementation.Austria.Dep
{
    /// <summary>Datenerfassungsprotokoll (DEP) export.</summary>
    public class Dep
    {
        [JsonProperty("Belege-Gruppe")]
        public List<DepGroup> BelegeGruppe { get; set; }
    }

    public class DepGroup
    {
        [JsonProperty("Signaturzertifikat")]
        public string Signaturzertifikat { get; set; }
        [JsonProperty("Zertifizierungsstellen")]
        public List<string> Zertifizierungsstellen { get; set; } = [];
        [JsonProperty("Belege-kompakt")]
        public List<string> BelegeKompakt { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Implementation.Austria.Model
{
    public class SignatureDeviceActivated
    {
        public string CertificateSerial { get; set; }
        public bool Activated { get; set; }
    }
}
