// Stand-in for the vendor library's Danish (SAF-T Cash Register) signature and audit file functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml.Serialization;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation.Implementation.Denmark.Model;

namespace NorleZo.Fiscalisation.Implementation.Denmark
{
    public static class TrustedFiscalModuleDenmark
    {
        static readonly TimeZoneInfo CentralEuropeanTime = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");

        /// <summary>
        /// The signed raw data "previous signature;business id;cash register id;time;nr;amount incl.;amount excl.",
        /// the transaction's UTC date and time shown in the time zone.
        /// </summary>
        public static string GetSignatureRawData(string cashTransaction, string previousSignature, string uniqueCashRegisterId, string businessIdentificationNumber,
            out auditfileCompanyLocationCashregisterCashtransaction cashTransactionFile, TimeZoneInfo timeZone)
        {
            using var reader = new StringReader(cashTransaction);
            cashTransactionFile = (auditfileCompanyLocationCashregisterCashtransaction)new XmlSerializer(typeof(auditfileCompanyLocationCashregisterCashtransaction)).Deserialize(reader);
            return GetSignatureRawData(cashTransactionFile, previousSignature, uniqueCashRegisterId, businessIdentificationNumber, timeZone);
        }

        internal static string GetSignatureRawData(auditfileCompanyLocationCashregisterCashtransaction transaction, string previousSignature, string uniqueCashRegisterId, string businessIdentificationNumber, TimeZoneInfo timeZone)
        {
            var utc = DateTime.SpecifyKind(transaction.transDate.Date + TimeSpan.Parse(transaction.transTime, CultureInfo.InvariantCulture), DateTimeKind.Utc);
            var time = TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            return string.Join(";", previousSignature, businessIdentificationNumber, uniqueCashRegisterId, time, transaction.nr,
                transaction.transAmntIn.ToString("0.00", CultureInfo.InvariantCulture), transaction.transAmntEx.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>Whether the transaction's signature is a detached CMS over its raw data; false on any failure.</summary>
        public static bool VerifyCashTransactionSignature(string cashTransaction, string previousSignature, string uniqueCashRegisterId, string businessIdentificationNumber)
        {
            try
            {
                var rawData = GetSignatureRawData(cashTransaction, previousSignature, uniqueCashRegisterId, businessIdentificationNumber, out var transaction, CentralEuropeanTime);
                return VerifySignature(transaction.signature, rawData);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static bool VerifySignature(string signature, string rawData)
        {
            try
            {
                var signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(rawData)), true);
                signedCms.Decode(Convert.FromBase64String(signature));
                signedCms.CheckSignature(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class SaftStorageConnector
    {
        /// <summary>Reads every .xml entry of the ZIP as audit file.</summary>
        public static List<auditfile> GetAuditFilesFromZipStream(Stream zipStream)
        {
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);
            var serializer = new XmlSerializer(typeof(auditfile));
            return zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Select(e =>
            {
                using var entry = e.Open();
                return (auditfile)serializer.Deserialize(entry);
            }).ToList();
        }
    }

    public static class AuditFileValidation
    {
        /// <summary>Walks each cash register's transactions in order: one error per bad signature or gap in nr.</summary>
        public static List<ValidationError> ValidateAuditFiles(List<auditfile> auditFiles, TimeZoneInfo timeZone)
        {
            var errors = new List<ValidationError>();
            foreach (var company in auditFiles.Select(a => a.company))
            foreach (var cashRegister in company.location.SelectMany(l => l.cashregister))
            {
                auditfileCompanyLocationCashregisterCashtransaction previous = null;
                foreach (var transaction in cashRegister.cashtransaction)
                {
                    var rawData = TrustedFiscalModuleDenmark.GetSignatureRawData(transaction, previous?.signature ?? "0", cashRegister.registerID, company.companyIdent, timeZone);
                    if (!TrustedFiscalModuleDenmark.VerifySignature(transaction.signature, rawData))
                        errors.Add(new ValidationError("signature", $"Cash register {cashRegister.registerID}: the signature of transaction {transaction.nr} is invalid."));
                    if (previous != null && long.Parse(transaction.nr) != long.Parse(previous.nr) + 1)
                        errors.Add(new ValidationError("nr", $"Cash register {cashRegister.registerID}: gap in nr between {previous.nr} and {transaction.nr}."));
                    previous = transaction;
                }
            }
            return errors;
        }
    }
}

namespace NorleZo.Fiscalisation.Implementation.Denmark.Model
{
    public static class SaftNamespace
    {
        public const string Value = "urn:StandardAuditFile-Taxation-CashRegister:DK";
    }

    [XmlType(Namespace = SaftNamespace.Value), XmlRoot(Namespace = SaftNamespace.Value)]
    public class auditfile
    {
        public auditfileCompany company { get; set; }
    }

    [XmlType(Namespace = SaftNamespace.Value)]
    public class auditfileCompany
    {
        public string companyIdent { get; set; }
        [XmlElement("location")]
        public List<auditfileCompanyLocation> location { get; set; }
    }

    [XmlType(Namespace = SaftNamespace.Value)]
    public class auditfileCompanyLocation
    {
        [XmlElement("cashregister")]
        public List<auditfileCompanyLocationCashregister> cashregister { get; set; }
    }

    [XmlType(Namespace = SaftNamespace.Value)]
    public class auditfileCompanyLocationCashregister
    {
        public string registerID { get; set; }
        [XmlElement("cashtransaction")]
        public List<auditfileCompanyLocationCashregisterCashtransaction> cashtransaction { get; set; }
    }

    [XmlType(Namespace = SaftNamespace.Value), XmlRoot("cashtransaction", Namespace = SaftNamespace.Value)]
    public class auditfileCompanyLocationCashregisterCashtransaction
    {
        public string nr { get; set; }
        [XmlElement(DataType = "date")]
        public DateTime transDate { get; set; }
        public string transTime { get; set; }
        public decimal transAmntIn { get; set; }
        public decimal transAmntEx { get; set; }
        public string signature { get; set; }
    }
}
