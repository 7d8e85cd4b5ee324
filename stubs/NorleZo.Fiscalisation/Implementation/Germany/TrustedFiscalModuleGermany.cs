// Stand-in for the vendor library's German (KassenSichV) fiscal module implementation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NorleZo.Common.Utils;
using NorleZo.Fiscalisation.Implementation.Germany.Tse;
using NorleZo.Fiscalisation.Implementation.NoFiscalisation;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation.Implementation.Germany
{
    /// <summary>Signs every document as a TSE transaction; while the TSE is offline the document waits as open offline signature.</summary>
    public class TrustedFiscalModuleGermany : TrustedFiscalModuleNoFiscalisation
    {
        readonly string _openOfflineSignaturesPath;
        readonly List<long> _openOfflineSignatures;

        public TrustedFiscalModuleGermany(TrustedFiscalModule module) : base(module)
        {
            _openOfflineSignaturesPath = Path.Combine(module.DataDirectory, "openOfflineSignatures.json");
            _openOfflineSignatures = File.Exists(_openOfflineSignaturesPath) ? JsonHelper.ReadFile<List<long>>(_openOfflineSignaturesPath) : [];
            if (module.FiscalClient.FiscalModulImplementationConfiguration is not ClientConfigurationGermany)
                ConnectNewTse(TseDriver.Usb);
        }

        string TseClientId => Module.UniqueClientId.ToString();

        /// <summary>The TSE in the client's configuration.</summary>
        public Germany.Tse.Tse Tse => new(((ClientConfigurationGermany)Module.FiscalClient.FiscalModulImplementationConfiguration).TseDirectory);

        void ConnectNewTse(TseDriver tseDriver)
        {
            var directory = Path.Combine(Module.DataDirectory, "tse-" + Guid.NewGuid());
            Germany.Tse.Tse.Create(directory).RegisterClient(TseClientId);
            var client = Module.FiscalClient;
            client.FiscalModulImplementationConfiguration = new ClientConfigurationGermany { TseDriver = tseDriver, TseDirectory = directory };
            Module.SaveClient(client);
        }

        void SaveOpenOfflineSignatures() => JsonHelper.WriteFile(_openOfflineSignaturesPath, _openOfflineSignatures);

        public override void Sign(Document document, FiscalResponse response)
        {
            var tse = Tse;
            if (tse.Status == TseStatus.Offline)
            {
                _openOfflineSignatures.Add(document.FiscalNumber);
                SaveOpenOfflineSignatures();
                return;
            }
            var processData = $"{document.DocumentType};{document.FiscalNumber};{document.DocumentGuid};"
                + string.Join(",", document.Payments.Select(p => $"{p.Amount.ToString(CultureInfo.InvariantCulture)}:{p.CurrencyIsoCode}:{p.PaymentType}"));
            response.TransactionNumber = tse.StartTransaction(TseClientId, "Kassenbeleg-V1", "");
            (response.SignatureCounter, response.Signature) = tse.FinishTransaction(TseClientId, response.TransactionNumber.Value, "Kassenbeleg-V1", processData);
        }

        public int GetTseOpenofflineSignatureCount() => _openOfflineSignatures.Count;

        public List<long> GetOpenOfflineSignatures() => _openOfflineSignatures.ToList();

        /// <summary>Signs the oldest open offline signatures on the TSE, all of them for -1.</summary>
        public void ProcessTseOpenOfflineSignatures(int count)
        {
            lock (Module)
            {
                Tse.ConnectTest();
                foreach (var fiscalNumber in _openOfflineSignatures.Take(count == -1 ? _openOfflineSignatures.Count : count).ToList())
                {
                    Sign(Module.Journal.Single(d => d.FiscalNumber == fiscalNumber), new FiscalResponse());
                    _openOfflineSignatures.Remove(fiscalNumber);
                    SaveOpenOfflineSignatures();
                }
            }
        }

        /// <summary>Finishes the client's started transactions as cancelled.</summary>
        public List<FiscalResponse> CancelOpenTransactions()
        {
            var tse = Tse;
            return tse.ListStartedTransactions(Module.UniqueClientId).Select(transactionNumber =>
            {
                var (signatureCounter, signature) = tse.FinishTransaction(TseClientId, transactionNumber, "Cancelled", "");
                return new FiscalResponse { TransactionNumber = transactionNumber, SignatureCounter = signatureCounter, Signature = signature, FiscalDate = DateTimeOffset.Now };
            }).ToList();
        }

        /// <summary>Writes a ZIP of CSV files of the journal's documents between the dates (whole days).</summary>
        public void ExportTaxonomy(Stream stream, DateTime fromDate, DateTime tillDate, int type)
        {
            var documents = Module.Journal.Where(d => d.DocumentDate.Date >= fromDate.Date && d.DocumentDate.Date <= tillDate.Date).ToList();
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
            void WriteCsv(string name, string header, IEnumerable<string> lines)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.WriteLine(header);
                foreach (var line in lines)
                    writer.WriteLine(line);
            }
            WriteCsv("documents.csv", "FiscalNumber;DocumentGuid;DocumentType;DocumentNumber;DocumentDate;UserId",
                documents.Select(d => $"{d.FiscalNumber};{d.DocumentGuid};{d.DocumentType};{d.DocumentNumber};{d.DocumentDate:O};{d.User?.Id}"));
            WriteCsv("payments.csv", "FiscalNumber;PaymentType;CurrencyIsoCode;Amount",
                documents.SelectMany(d => d.Payments.Select(p => $"{d.FiscalNumber};{p.PaymentType};{p.CurrencyIsoCode};{p.Amount.ToString(CultureInfo.InvariantCulture)}")));
        }

        /// <summary>Connects a new TSE; refused while open offline signatures or started transactions exist, unless forced.</summary>
        public void ReplaceTse(TseDriver tseDriver, bool forceReplace)
        {
            if (!forceReplace && (_openOfflineSignatures.Count > 0 || Tse.ListStartedTransactions(Module.UniqueClientId).Count > 0))
                throw new InvalidOperationException("Open offline signatures or started transactions exist: process them or force the replacement.");
            ConnectNewTse(tseDriver);
        }
    }
}
