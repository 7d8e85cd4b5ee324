using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Licensing;
using NorleZo.Common.Validator;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Implementation;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Functions to get general information about the fiscal client connection and country specific information.
    /// Basic function are for instance different supported formats of vat rates and version of the country module.
    /// </summary>
    [Route("/api/v1/information")]
    [Authorize]
    public abstract class InformationController : BaseController
    {
        /// <summary>
        /// Built once per controller instance and used for lookups that go through client
        /// configuration instead of the module cache.
        /// </summary>
        private readonly FiscalModuleManagement _fiscalModuleManagement;
        /// <inheritdoc cref="BaseController"/>
        public InformationController(ILogger<InformationController> logger, ConfigurationProviderBase fileConfigurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings) : base(logger, fiscalModuleCache)
        {
            if (fileConfigurationProvider == null) throw new ArgumentNullException(nameof(fileConfigurationProvider));
            // The proxy setting is read through a null-conditional, so a missing appSettings
            // passes a null proxy configuration instead of throwing.
            _fiscalModuleManagement = new FiscalModuleManagement(logger, fileConfigurationProvider, string.Empty, appSettings?.ProxyConfiguration);
        }

        /// <summary>
        /// Get the version of trusted fiscal service.
        /// </summary>
        /// <returns>Version of the service.</returns>
        [HttpGet, Route("version")]
        [AllowAnonymous]
        public Version GetVersion()
        {
            // Reports the assembly version of the code running this controller; it does not depend
            // on any client, which is why the route allows anonymous access.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Get version of module for a specific client.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpGet, Route("version/{clientId}")]
        public Version GetClientVersion([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var fiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (fiscalModule == null)
                throw  new KeyNotFoundException("Client not found.");
            // The version comes from the client's country properties, so clients of different
            // countries can report different versions.
            return fiscalModule.GetFiscalCountryProperties().CountryModuleVersion;
        }

        /// <summary>
        /// Gets the <see cref="IFiscalCountryProperties"/> for a certain <see cref="FiscalCountry"/>.
        /// </summary>
        [HttpGet, Route("countryProperties")]
        [AllowAnonymous]
        public IFiscalCountryProperties GetCountryProperties([FromQuery]FiscalCountry fiscalCountry)
        {
            // Static lookup by country only; no client or module cache is involved, which lets
            // this run anonymously.
            return TrustedFiscalModule.GetFiscalCountryProperties(fiscalCountry);
        }

        /// <summary>
        /// Gets the <see cref="IFiscalCountryProperties"/> for a certain client.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        [HttpGet, Route("client/{clientId}/countryProperties")]
        public IFiscalCountryProperties GetCountryProperties([FromRoute, Required]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if(module == null)
                throw  new KeyNotFoundException("Client not found.");

            return module.GetFiscalCountryProperties();
        }

        /// <summary>
        /// Returns the unique client guid identified through the parameters.
        /// </summary>
        /// <param name="companyIdentification">Company identification.</param>
        /// <param name="storeNumber">Store number.</param>
        /// <param name="terminalNumber">Terminal Number.</param>
        /// <returns>Unique client guid.</returns>
        [Obsolete("use /api/v1/management/clients/id")]
        [HttpGet, Route("clientId")]
        public Guid GetClientId([FromBody]CompanyIdentification companyIdentification, [FromQuery]string storeNumber, [FromQuery]string terminalNumber)
        {
            if (companyIdentification == null) throw new ArgumentNullException(nameof(companyIdentification));
            if (string.IsNullOrEmpty(storeNumber)) throw new ArgumentException(@"Value cannot be null or empty.", nameof(storeNumber));
            if (string.IsNullOrEmpty(terminalNumber)) throw new ArgumentException(@"Value cannot be null or empty.", nameof(terminalNumber));
            // First throws InvalidOperationException when nothing matches, so an unknown
            // combination surfaces as an error, not an empty Guid. When several clients match, the
            // first in the order returned by GetClients wins.
            return _fiscalModuleManagement.GetClients().Where(f => f.CompanyIdentification.Contains(companyIdentification) && f.StoreNumber == storeNumber && f.TerminalNumber == terminalNumber).Select(s => s.UniqueClientId).First();
        }

        /// <summary>
        /// Gets the UniqueCashRegisterId(Serial number of the cash box).
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Serial number of the cash box.</returns>
        [HttpGet, Route("client/{clientId}/uniqueCashRegisterId")]
        public string GetUniqueCashRegisterId([FromRoute, Required]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module == null)
                throw new KeyNotFoundException("Client not found.");
            return module.GetUniqueCashRegisterId();
        }

        /// <summary>
        /// Gets the <see cref="FiscalClientStatus"/> for the client with the given guid.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Status of <see cref="FiscalClient"/></returns>
        [HttpGet, Route("client/{clientId}/status")]
        public FiscalClientStatus GetClientStatus([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module == null)
                throw new KeyNotFoundException("Client not found.");
            return module.FiscalClientStatus;
        }

        /// <summary>
        /// Gets the <see cref="ClientLicenseClaim"/> of the fiscal clients.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Valid licenses. Can be empty.</returns>
        [HttpGet, Route("client/{clientId}/accessLicenses")]
        public List<string> GetClientAccessLicenses([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module == null)
                throw new KeyNotFoundException("Client not found.");

            // The module's own stored license data is passed on; the result can be an empty list.
            return ClientLicensing.GetClientLicenseAccessLicenses(module.UniqueClientId, module.LicenseConsumerId, module.LicenseKey);
        }

        /// <summary>
        /// Gets the SignOrCipher <see cref="ClientLicenseClaim"/> of the fiscal clients.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Certificate or null.</returns>
        [HttpGet, Route("client/{clientId}/licenses")]
        public ClientLicenseClaim GetClientLicenses([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module == null)
                throw new KeyNotFoundException("Client not found.");

            // Same license inputs as the access-license call, but this returns the claim itself,
            // which may be null.
            return ClientLicensing.GetClientLicenseClaim(module.UniqueClientId, module.LicenseConsumerId, module.LicenseKey);
        }


        /// <summary>
        /// Gets all <see cref="Fiscalisation.Model.Vat"/> that are supported by the client.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Vat definitions.</returns>
        [Route("client/{clientId}/supportedVatDefinitions"), HttpGet]
        [Obsolete("Use client/{clientId}/countryProperties to fetch country properties instead.")]
        public List<Fiscalisation.Model.Vat> GetClientSupportedVatDefinitions([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            // This path reads the client from configuration, not the module cache, so it can
            // answer for a client whose module is not loaded.
            var fiscalClient = _fiscalModuleManagement.GetClient(clientId);
            var countryProperties = TrustedFiscalModule.GetFiscalCountryProperties(fiscalClient.FiscalCountry);
            // A null property set means the client's country has no module implementation.
            if (countryProperties == null)
                throw new NotImplementedException("Country not supported.");

            // Copied into a new list so the response does not expose the properties' own
            // collection.
            return countryProperties.SupportedVatDefinitions.ToList();
        }

        /// <summary>
        /// Gets the requested Vat identification.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="vatPercent">Percent needed.</param>
        /// <param name="requestDate">Request date to check the validity. If from is not needed to determine the validity just pass DateTime.Now.</param>
        /// <param name="vatPercent2">Second percent needed in Poland as fixed Vat is needed.</param>
        /// <returns>If vat rate is supported it will return the vatId. Otherwise null.</returns>
        /// <exception cref="ArgumentException"></exception>
        [Route("client/{clientId}/getVatIdentification"), HttpGet]
        public int? GetVatIdentification([FromRoute] Guid clientId, [FromQuery]decimal vatPercent, [FromQuery]DateTime requestDate, [FromQuery]decimal? vatPercent2)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var fiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (fiscalModule == null)
                throw new ArgumentException($"Client with id '{clientId}' not found.");

            // vatPercent2 is optional and passed through as null when absent; the module decides
            // whether it is required.
            return fiscalModule.GetVatIdentification(vatPercent, requestDate, vatPercent2);
        }

        /// <summary>
        /// Gets the tax free vat.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        [Route("client/{clientId}/getTaxFreeVat"), HttpGet]
        [Obsolete("Use client/{clientId}/countryProperties to fetch country properties instead.")]
        public Fiscalisation.Model.Vat GetTaxFreeVat([FromRoute]Guid clientId)
        {
            // There is no empty-id or unknown-client check here, so a missing module ends in a
            // NullReferenceException.
            return FiscalModuleCache.GetTrustedFiscalModule(clientId).GetTaxFreeVat();
        }

        /// <summary>
        /// Gets all <see cref="DocumentType"/> that are supported by the client.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Document types.</returns>
        [Route("client/{clientId}/supportedDocumentTypes"), HttpGet]
        [Obsolete("Use client/{clientId}/countryProperties to fetch country properties instead.")]
        public List<DocumentType> GetClientSupportedDocumentTypes([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var fiscalClient = _fiscalModuleManagement.GetClient(clientId);

            // Resolved by country from configuration, as in the VAT definitions call, rather than
            // from the loaded module.
            var countryProperties = TrustedFiscalModule.GetFiscalCountryProperties(fiscalClient.FiscalCountry);
            if (countryProperties == null)
                throw new NotImplementedException("Country not supported.");

            // Returned directly, without a copy, unlike the VAT definitions list.
            return countryProperties.SupportedDocumentTypes;
        }

        /// <summary>
        /// Gets the needed fields for a certain document type.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="typeName">Type name of document.</param>
        /// <param name="cloudService">Cloudservice as query.</param>
        /// <returns>List of names of document fields.</returns>
        /// <exception cref="ArgumentException"></exception>
        [Route("client/{clientId}/documentMandatoryFields/{typeName}"), HttpGet]
        public IReadOnlyList<string> GetClientDocumentMandatoryFields([FromRoute] Guid clientId, [FromRoute] string typeName, [FromServices] CloudService cloudService)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (string.IsNullOrEmpty(typeName)) throw new ArgumentNullException(nameof(typeName));

            // The module stays in the cache for later requests. There is no null check, so an unknown
            // client fails on the call below rather than with KeyNotFoundException.
            var fm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            return fm.GetDocumentMandatoryFields(typeName);
        }

        /// <summary>
        /// Gets the requested Vat identification.
        /// </summary>
        /// <param name="countryCode">Iso Alpha 3 code. (https://www.iban.com/country-codes)</param>
        /// <param name="vatPercent">Percent needed.</param>
        /// <param name="requestDate">Request date to check the validity. If from is not needed to determine the validity just pass DateTime.Now.</param>
        /// <param name="vatPercent2">Second percent needed in Poland as fixed Vat is needed.</param>
        /// <returns>If vat rate is supported it will return the vatId. Otherwise null.</returns>
        /// <exception cref="ArgumentException"></exception>
        [Route("{countryCode}/getVatIdentification"), HttpGet]
        public int? GetVatIdentification([FromRoute] string countryCode, [FromQuery] decimal vatPercent, [FromQuery] DateTime requestDate, [FromQuery] decimal? vatPercent2)
        {
            if(string.IsNullOrEmpty(countryCode)) throw new ArgumentNullException(nameof(countryCode));
            // Only the length is checked here; three letters that are not a known code fail later
            // in the mapping.
            if(countryCode.Length != 3) throw new ArgumentException("Country code must be iso 3601 alpha 3. Therefore country code must be 3 characters.");

            // The alpha-3 code is converted to alpha-2 first because the country mapper only
            // accepts alpha-2.
            if (FiscalCountryMapper.TryGetFiscalCountryFromIsoAlpha2(
                    Common.Globalization.CultureInfo.GetIsoAlpha2Code(countryCode), out var fiscalCountry))
            {
                // No client is involved; the properties are resolved from the country alone.
                return FiscalCountryPropertiesBase<RequiredAttribute>.GetFiscalCountryProperties(fiscalCountry.Value).GetVatIdentification(vatPercent, requestDate, vatPercent2);
            }

            // Reached when the mapper does not recognise the converted code.
            throw new NotSupportedException($"Country code '{countryCode}' not supported.");
        }
    }
}
