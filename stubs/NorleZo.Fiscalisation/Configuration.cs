// Stand-in for the vendor library's client configuration: fiscal clients, their storage and management.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Exceptions;
using NorleZo.Common.Licensing;
using NorleZo.Common.Utils;
using NorleZo.Common.Validator;
using ValidationError = NorleZo.Common.Validation.ValidationError;

namespace NorleZo.Fiscalisation.Configuration
{
    public interface IFiscalImplementationConfiguration;

    public class ProxyConfiguration;

    public interface IAppSettings
    {
        ProxyConfiguration ProxyConfiguration { get; }
    }

    public record CompanyIdentification
    {
        public enum IdentificationType { VatNumber, TaxNumber }

        public IdentificationType Type { get; set; }
        public string Identification { get; set; }
    }

    public class FiscalClient
    {
        public Guid UniqueClientId { get; set; }
        public Guid LicenseConsumerId { get; set; }
        public FiscalCountry FiscalCountry { get; set; }
        public List<CompanyIdentification> CompanyIdentification { get; set; } = [];
        public string StoreNumber { get; set; }
        public string TerminalNumber { get; set; }
        public string LicenseKey { get; set; }
        public string CloudApiKey { get; set; }
        public IFiscalImplementationConfiguration FiscalModulImplementationConfiguration { get; set; }

        public List<ValidationError> Validate(bool throwOnError)
        {
            var errors = new List<ValidationError>();
            if (UniqueClientId == Guid.Empty)
                errors.Add(new(nameof(UniqueClientId), "The unique client id must not be empty."));
            if (string.IsNullOrEmpty(StoreNumber))
                errors.Add(new(nameof(StoreNumber), "The store number must not be empty."));
            if (string.IsNullOrEmpty(TerminalNumber))
                errors.Add(new(nameof(TerminalNumber), "The terminal number must not be empty."));
            if (CompanyIdentification == null || CompanyIdentification.Count == 0)
                errors.Add(new(nameof(CompanyIdentification), "At least one company identification is needed."));
            foreach (var vatNumber in CompanyIdentification?.Where(c => c.Type == Configuration.CompanyIdentification.IdentificationType.VatNumber) ?? [])
                if (VatNumberValidator.GetFiscalCountry(vatNumber.Identification) == null)
                    errors.Add(new(nameof(CompanyIdentification), $"The VAT number '{vatNumber.Identification}' has no known country prefix."));
            var configurationType = FiscalModulImplementationConfiguration?.GetType();
            if (configurationType != null && !configurationType.Namespace.EndsWith("." + FiscalCountry))
                errors.Add(new(nameof(FiscalModulImplementationConfiguration), $"{configurationType.Name} is no configuration of {FiscalCountry}."));
            if (throwOnError && errors.Count > 0)
                throw new ValidationException(string.Join(" ", errors.Select(e => e.Message)));
            return errors;
        }

        public bool HasLicense(string licenseId) =>
            ClientLicensing.GetClientLicenseClaim(UniqueClientId, LicenseConsumerId, LicenseKey)?.Licenses.Contains(licenseId) == true;

        public bool HasAccessLicense(string accessLicenseId) =>
            ClientLicensing.GetClientLicenseAccessLicenses(UniqueClientId, LicenseConsumerId, LicenseKey).Contains(accessLicenseId);
    }

    public abstract class ConfigurationProviderBase
    {
        public abstract List<FiscalClient> GetClients();
        /// <summary>The client with that id, null when unknown.</summary>
        public abstract FiscalClient GetClient(Guid uniqueClientId);
        public abstract void SaveClient(FiscalClient client);
        public abstract void DeleteClient(Guid uniqueClientId);
    }

    /// <summary>Keeps one &lt;UniqueClientId&gt;.json per client in a folder.</summary>
    public class FileConfigurationProvider : ConfigurationProviderBase
    {
        readonly string _directory;

        public FileConfigurationProvider(string directory)
        {
            _directory = directory;
            Directory.CreateDirectory(directory);
        }

        string PathOf(Guid uniqueClientId) => Path.Combine(_directory, uniqueClientId + ".json");

        public override List<FiscalClient> GetClients() =>
            Directory.GetFiles(_directory, "*.json").Select(JsonHelper.ReadFile<FiscalClient>).ToList();

        public override FiscalClient GetClient(Guid uniqueClientId) =>
            File.Exists(PathOf(uniqueClientId)) ? JsonHelper.ReadFile<FiscalClient>(PathOf(uniqueClientId)) : null;

        public override void SaveClient(FiscalClient client) => JsonHelper.WriteFile(PathOf(client.UniqueClientId), client);

        public override void DeleteClient(Guid uniqueClientId) => File.Delete(PathOf(uniqueClientId));
    }

    public class FiscalModuleManagement(ILogger logger, ConfigurationProviderBase configurationProvider, string unused, ProxyConfiguration proxyConfiguration)
    {
        public List<FiscalClient> GetClients() => configurationProvider.GetClients();

        public FiscalClient GetClient(Guid uniqueClientId) => configurationProvider.GetClient(uniqueClientId);

        public bool ClientExists(Guid uniqueClientId) => GetClient(uniqueClientId) != null;

        public void UpdateClient(FiscalClient client)
        {
            client.Validate(true);
            configurationProvider.SaveClient(client);
        }

        public void DeleteClient(Guid uniqueClientId) => configurationProvider.DeleteClient(uniqueClientId);

        public Guid CreateClientByCloud(CompanyIdentification companyIdentification, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
        {
            var fiscalCountry = VatNumberValidator.GetFiscalCountry(companyIdentification.Identification)
                ?? throw new ArgumentException($"No known country prefix in '{companyIdentification.Identification}'.");
            var licenseConsumerId = GetClients().FirstOrDefault(c => c.CompanyIdentification.Contains(companyIdentification))?.LicenseConsumerId ?? Guid.NewGuid();
            return CreateClient(licenseConsumerId, fiscalCountry, [companyIdentification], storeNumber, terminalNumber, cloudApiKey);
        }

        public Guid CreateClientByCloud(Guid licenseConsumerId, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
        {
            var consumerClient = GetClients().FirstOrDefault(c => c.LicenseConsumerId == licenseConsumerId)
                ?? throw new KeyNotFoundException($"No client of license consumer {licenseConsumerId}.");
            return CreateClient(licenseConsumerId, consumerClient.FiscalCountry, consumerClient.CompanyIdentification, storeNumber, terminalNumber, cloudApiKey);
        }

        Guid CreateClient(Guid licenseConsumerId, FiscalCountry fiscalCountry, List<CompanyIdentification> companyIdentification, string storeNumber, string terminalNumber, string cloudApiKey)
        {
            if (GetClients().Any(c => c.LicenseConsumerId == licenseConsumerId && c.StoreNumber == storeNumber && c.TerminalNumber == terminalNumber))
                throw new AlreadyExistsException($"A client for store {storeNumber} and terminal {terminalNumber} exists already.");
            var client = new FiscalClient
            {
                UniqueClientId = Guid.NewGuid(), LicenseConsumerId = licenseConsumerId, FiscalCountry = fiscalCountry,
                CompanyIdentification = companyIdentification, StoreNumber = storeNumber, TerminalNumber = terminalNumber, CloudApiKey = cloudApiKey,
            };
            UpdateClient(client);
            return client.UniqueClientId;
        }

        public FiscalClient UpdateClientByCloud(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret)
        {
            var client = GetClient(uniqueClientId);
            client.CloudApiKey = cloudApiKey;
            UpdateClient(client);
            return client;
        }

        public void MoveClientToCloud(Guid uniqueClientId, Guid licenseConsumerId, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
        {
            var client = GetClient(uniqueClientId);
            client.LicenseConsumerId = licenseConsumerId;
            client.StoreNumber = storeNumber;
            client.TerminalNumber = terminalNumber;
            client.CloudApiKey = cloudApiKey;
            UpdateClient(client);
        }
    }
}
