// Stand-in for the vendor library's fiscal module: module cache, journal, stock and closings per client.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using NorleZo.Common.Utils;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Implementation.Austria;
using NorleZo.Fiscalisation.Implementation.Croatia;
using NorleZo.Fiscalisation.Implementation.Germany;
using NorleZo.Fiscalisation.Implementation.NoFiscalisation;
using NorleZo.Fiscalisation.Licensing;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.Document;
using NorleZo.Fiscalisation.Provider;

namespace NorleZo.Fiscalisation
{
    public interface ITrustedFiscalModuleService
    {
        /// <summary>The client's module, null for an unknown client; connects it to the cloud when key and secret are given.</summary>
        TrustedFiscalModule GetTrustedFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool restart = false);
        void RestartFiscalModule(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret);
    }

    public class TrustedFiscalModuleService(ConfigurationProviderBase configurationProvider, CloudService cloudService, string dataDirectory) : ITrustedFiscalModuleService
    {
        readonly Dictionary<Guid, TrustedFiscalModule> _modules = [];

        public TrustedFiscalModule GetTrustedFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool restart = false)
        {
            lock (_modules)
            {
                var client = configurationProvider.GetClient(uniqueClientId);
                if (client == null || restart)
                    _modules.Remove(uniqueClientId);
                if (client == null)
                    return null;
                if (!_modules.TryGetValue(uniqueClientId, out var module))
                    _modules[uniqueClientId] = module = new TrustedFiscalModule(uniqueClientId, configurationProvider, cloudService, Path.Combine(Path.GetFullPath(dataDirectory), uniqueClientId.ToString()));
                if (!string.IsNullOrEmpty(cloudApiKey) && !string.IsNullOrEmpty(cloudApiSecret))
                    module.ConnectCloud(cloudApiKey, cloudApiSecret);
                return module;
            }
        }

        public void RestartFiscalModule(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret) =>
            GetTrustedFiscalModule(uniqueClientId, cloudApiKey, cloudApiSecret, true);
    }

    /// <summary>A country implementation of the fiscal module; it signs every document the module books.</summary>
    public interface IFiscalModulImplementation
    {
        void Sign(Document document, FiscalResponse response);
        string ActivateGlobalShortId();
        void StoreExternalCertificate(Stream pfxStream, string pfxPassword, bool overwrite, string certificateId);
        void DownloadExternalCertificate(string certificateName, bool overwrite, string pfxPassword);
    }

    /// <summary>The fiscal module of one client; journal and state are kept in its data folder.</summary>
    public class TrustedFiscalModule : IDisposable
    {
        class ModuleState
        {
            public FiscalClientStatus Status { get; set; }
            public List<Document> Journal { get; set; } = [];
            public List<Payment> Stock { get; set; } = [];
            public long LastClosingFiscalNumber { get; set; }
        }

        readonly ConfigurationProviderBase _configurationProvider;
        readonly CloudService _cloudService;
        readonly ModuleState _state;
        bool _cloudConnected;

        public TrustedFiscalModule(Guid uniqueClientId, ConfigurationProviderBase configurationProvider, CloudService cloudService, string dataDirectory)
        {
            UniqueClientId = uniqueClientId;
            _configurationProvider = configurationProvider;
            _cloudService = cloudService;
            DataDirectory = dataDirectory;
            _state = File.Exists(StatePath) ? JsonHelper.ReadFile<ModuleState>(StatePath) : new ModuleState();
            ModulImplementation = FiscalClient.FiscalCountry switch
            {
                FiscalCountry.Austria => new TrustedFiscalModuleAustria(this),
                FiscalCountry.Germany => new TrustedFiscalModuleGermany(this),
                FiscalCountry.Croatia => new TrustedFiscalModuleCroatia(this),
                _ => new TrustedFiscalModuleNoFiscalisation(this),
            };
        }

        string StatePath => Path.Combine(DataDirectory, "module.json");
        public string DataDirectory { get; }
        public Guid UniqueClientId { get; }
        /// <summary>The client as stored now; a disposed module is no longer usable.</summary>
        public FiscalClient FiscalClient => IsDisposed ? throw new ObjectDisposedException(nameof(TrustedFiscalModule)) : _configurationProvider.GetClient(UniqueClientId);
        public Guid LicenseConsumerId => FiscalClient.LicenseConsumerId;
        public string LicenseKey => FiscalClient.LicenseKey;
        public IFiscalModulImplementation ModulImplementation { get; }
        public FiscalClientStatus FiscalClientStatus => _state.Status;
        public IReadOnlyList<Document> Journal => _state.Journal;
        public bool IsDisposed { get; private set; }

        public void SaveClient(FiscalClient client) => _configurationProvider.SaveClient(client);

        public void ConnectCloud(string cloudApiKey, string cloudApiSecret) =>
            _cloudConnected = _cloudService.Connect(UniqueClientId, cloudApiKey, cloudApiSecret);

        /// <summary>The cloud, when the module is connected to it.</summary>
        public CloudService Cloud => _cloudConnected ? _cloudService : throw new CloudNotConnectedException("The fiscal module is not connected to the cloud.");

        public string UpdateLicense(string cloudApiKey, string cloudApiSecret, bool store) =>
            LicenseServer.RequestLicenseKey(UniqueClientId, cloudApiKey, cloudApiSecret);

        public static IFiscalCountryProperties GetFiscalCountryProperties(FiscalCountry fiscalCountry) =>
            FiscalCountryPropertiesBase<RequiredAttribute>.GetFiscalCountryProperties(fiscalCountry);

        public IFiscalCountryProperties GetFiscalCountryProperties() => GetFiscalCountryProperties(FiscalClient.FiscalCountry);

        public int? GetVatIdentification(decimal vatPercent, DateTime requestDate, decimal? vatPercent2) =>
            GetFiscalCountryProperties()?.GetVatIdentification(vatPercent, requestDate, vatPercent2);

        public Vat GetTaxFreeVat() => GetFiscalCountryProperties()?.GetTaxFreeVat();

        public IReadOnlyList<string> GetDocumentMandatoryFields(string typeName) => GetFiscalCountryProperties()?.GetDocumentMandatoryFields(typeName);

        public string GetUniqueCashRegisterId()
        {
            var client = FiscalClient;
            return $"{client.StoreNumber}-{client.TerminalNumber}";
        }

        public string ActivateGlobalShortId() => ModulImplementation.ActivateGlobalShortId();

        /// <summary>Numbers, signs and journals a document; the caller's number, guid and id are kept.</summary>
        FiscalResponse Book(Document document)
        {
            document.UniqueClientId = UniqueClientId;
            document.FiscalNumber = _state.Journal.Count + 1;
            document.DocumentGuid = document.DocumentGuid == Guid.Empty ? Guid.NewGuid() : document.DocumentGuid;
            document.DocumentNumber ??= document.FiscalNumber.ToString();
            document.DocumentId ??= document.DocumentGuid.ToString();
            document.DocumentDate = DateTimeOffset.Now;
            var response = new FiscalResponse
            {
                DocumentGuid = document.DocumentGuid, FiscalNumber = document.FiscalNumber, DocumentNumber = document.DocumentNumber,
                DocumentId = document.DocumentId, FiscalDate = document.DocumentDate,
            };
            ModulImplementation.Sign(document, response);
            _state.Journal.Add(document);
            return response;
        }

        void Save() => JsonHelper.WriteFile(StatePath, _state);

        FiscalResponse Book(DocumentType documentType, User user, List<Payment> payments, string documentNumber, Guid? documentGuid, string documentId, string reason = null)
        {
            lock (this)
            {
                var response = Book(new Document
                {
                    DocumentType = documentType, User = user, Payments = payments, DocumentNumber = documentNumber,
                    DocumentGuid = documentGuid ?? Guid.Empty, DocumentId = documentId, Reason = reason,
                });
                foreach (var payment in payments)
                    StockOf(payment).Amount += StockChange(documentType, payment);
                Save();
                return response;
            }
        }

        /// <summary>A cash lift removes its amounts from the stock, every other booking adds them.</summary>
        static decimal StockChange(DocumentType documentType, Payment payment) => documentType == DocumentType.CashLift ? -payment.Amount : payment.Amount;

        Payment FindStock(Payment payment) =>
            _state.Stock.FirstOrDefault(s => s.PaymentType == payment.PaymentType && s.CurrencyIsoCode == payment.CurrencyIsoCode);

        Payment StockOf(Payment payment)
        {
            var stock = FindStock(payment);
            if (stock == null)
                _state.Stock.Add(stock = new Payment { PaymentType = payment.PaymentType, CurrencyIsoCode = payment.CurrencyIsoCode });
            return stock;
        }

        public FiscalResponse ClosingBookOpeningBalance(User user, List<Payment> payments, string documentNumber, Guid? documentGuid, string documentId) =>
            Book(DocumentType.OpeningBalance, user, payments, documentNumber, documentGuid, documentId);

        public FiscalResponse ClosingBookCashDifference(User user, List<Payment> payments, string reason, string documentNumber, Guid? documentGuid, string documentId) =>
            Book(DocumentType.CashDifference, user, payments, documentNumber, documentGuid, documentId, reason);

        /// <summary>Removes the amounts from the stock, or with isStockAmount sets the stock to them and books the difference.</summary>
        public FiscalResponse ClosingBookCashLift(User user, List<Payment> payments, bool isStockAmount, string documentNumber, Guid? documentGuid, string documentId)
        {
            lock (this)
            {
                if (isStockAmount)
                    payments = payments.Select(p => new Payment { PaymentType = p.PaymentType, CurrencyIsoCode = p.CurrencyIsoCode, Amount = StockOf(p).Amount - p.Amount }).ToList();
                return Book(DocumentType.CashLift, user, payments, documentNumber, documentGuid, documentId);
            }
        }

        public List<Payment> ClosingGetActualStock() => _state.Stock;

        /// <summary>Per payment passed: the booked stock before and the difference of the counted amount.</summary>
        public List<Payment> ClosingCashPointCheck(List<Payment> paymentsToCheck) =>
            paymentsToCheck.Select(p =>
            {
                var stockBefore = FindStock(p)?.Amount ?? 0;
                return new Payment { PaymentType = p.PaymentType, CurrencyIsoCode = p.CurrencyIsoCode, Amount = p.Amount, StockBefore = stockBefore, Difference = p.Amount - stockBefore };
            }).ToList();

        public FiscalResponse ClosingCashPointClose(User user, List<Payment> paymentsToCheck, bool raiseCashDifferenceException, bool closeMonth)
        {
            lock (this)
            {
                var differences = raiseCashDifferenceException ? ClosingCashPointCheck(paymentsToCheck).Where(p => p.Difference != 0).ToList() : [];
                if (differences.Count > 0)
                    throw new InvalidOperationException("Cash difference: " + string.Join(", ", differences.Select(p => $"{p.PaymentType} {p.CurrencyIsoCode} {p.Difference}")));
                var response = Book(GetEndOfDayDocument(FiscalClient, closeMonth, user));
                _state.LastClosingFiscalNumber = response.FiscalNumber;
                Save();
                return response;
            }
        }

        IEnumerable<Document> DocumentsSinceLastClosing => _state.Journal.Where(d => d.FiscalNumber > _state.LastClosingFiscalNumber);

        /// <summary>The closing document, not booked: a booking position per payment booked since the last closing and their total.</summary>
        public Document GetEndOfDayDocument(FiscalClient fiscalClient, bool closeMonth, User user)
        {
            var bookings = DocumentsSinceLastClosing.SelectMany(d => d.Payments.Select(p => new DocumentPositionBooking { BookingType = d.DocumentType, Payment = p })).ToList();
            return new Document
            {
                UniqueClientId = fiscalClient.UniqueClientId, DocumentType = closeMonth ? DocumentType.EndOfMonth : DocumentType.EndOfDay,
                DocumentDate = DateTimeOffset.Now, User = user,
                Positions = [.. bookings, new DocumentPositionTotal { Amount = bookings.Sum(b => StockChange(b.BookingType, b.Payment)) }],
            };
        }

        public DateTimeOffset? GetLastClosingDateTime() => GetLastClosingDocument()?.DocumentDate;

        public Document GetLastClosingDocument() => _state.Journal.FirstOrDefault(d => d.FiscalNumber == _state.LastClosingFiscalNumber);

        public bool GetClosingNecessary(out DateTimeOffset? oldestDocumentDate)
        {
            oldestDocumentDate = DocumentsSinceLastClosing.FirstOrDefault()?.DocumentDate;
            return oldestDocumentDate != null;
        }

        public FiscalResponse InitializeClient(Document startDocument) => BookStatusDocument(startDocument, FiscalClientStatus.Initialized);

        public FiscalResponse DecommissionClient(Document endDocument) => BookStatusDocument(endDocument, FiscalClientStatus.Decommissioned);

        FiscalResponse BookStatusDocument(Document document, FiscalClientStatus status)
        {
            lock (this)
            {
                var response = Book(document);
                _state.Status = status;
                Save();
                return response;
            }
        }

        public void Dispose() => IsDisposed = true;
    }
}
