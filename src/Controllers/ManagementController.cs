/*
 * Exposes an authorized REST surface under /api/v1/management for creating, moving, updating,
 * querying and deleting fiscal client configurations, and for cloud credentials, licenses,
 * certificates and eKasa start and end receipts. Each action checks its arguments first and throws
 * on a missing value. It then uses one of two paths. Configuration reads and writes go through a
 * FiscalModuleManagement built in the constructor. Actions that need a running module fetch it
 * from the inherited FiscalModuleCache with GetTrustedFiscalModule. Cloud actions that change
 * credentials finish by calling the cache again with the new key and secret.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using NorleZo.Common.Utils;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Licensing;
using NorleZo.Fiscalisation.Model.Document;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// The route prefix and [Authorize] sit on the abstract base, so every action in this class and
    /// in any derived controller needs an authenticated caller.
    /// </summary>
    [Route("/api/v1/management")]
    [Authorize]
    public abstract class ManagementController : BaseController
    {
        #region Protected fields

        /// <summary>
        /// Built once per controller instance in the constructor, and never replaced afterwards;
        /// every configuration read and write in this class goes through it.
        /// </summary>
        protected FiscalModuleManagement FiscalModuleManagement;

        protected CloudService CloudService;

        /// <summary>
        /// The same provider instance that is handed to FiscalModuleManagement, so both work
        /// against one configuration source.
        /// </summary>
        protected ConfigurationProviderBase ConfigurationProvider;

        #endregion

        /// <param name="configurationProvider">Instance of implementation of <see cref="Fiscalisation.Configuration.ConfigurationProviderBase"/></param>
        protected ManagementController(ILogger<ManagementController> logger, ConfigurationProviderBase configurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings, CloudService cloudService) : base(logger, fiscalModuleCache)
        {
            // Only the configuration provider is null-checked here; the other constructor
            // arguments are stored or passed on as given.
            if (configurationProvider == null)
                throw new ArgumentNullException("configurationProvider");

            // A null appSettings does not throw: the null-conditional access passes a null proxy
            // configuration instead.
            FiscalModuleManagement = new FiscalModuleManagement(logger, configurationProvider, "", appSettings?.ProxyConfiguration);
            CloudService = cloudService;
            ConfigurationProvider = configurationProvider;
        }

        #region Cloud

        /// <summary>
        /// Method for creation of cloud client in module configuration.
        /// </summary>
        /// <returns>Client id</returns>
        [Route("clients/byCloud")]
        [HttpPut]
        public virtual Guid CreateClientByCloud([FromQuery] CompanyIdentification companyIdentification,
            [FromQuery] string storeNumber, [FromQuery] string terminalNumber,
            [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
        {
            // All five arguments are required; the checks run in parameter order, so the first
            // missing one names the exception. The secret comes from the request body, the rest
            // from the query string.
            if (companyIdentification == null)
                throw new ArgumentNullException("companyIdentification");

            if (string.IsNullOrEmpty(storeNumber))
                throw new ArgumentNullException("storeNumber");

            if (string.IsNullOrEmpty(terminalNumber))
                throw new ArgumentNullException("terminalNumber");

            if (string.IsNullOrEmpty(cloudApiKey))
                throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret))
                throw new ArgumentNullException("cloudApiSecret");

            return FiscalModuleManagement.CreateClientByCloud(companyIdentification, storeNumber, terminalNumber,
                cloudApiKey,
                cloudApiSecret);
        }

        /// <summary>
        /// Method for creation of cloud client in module configuration.
        /// </summary>
        /// <returns>Client id</returns>
        [Route("clients/byCloud/id")]
        [HttpPut]
        public virtual Guid CreateClientByCloud([FromQuery] Guid licenseConsumerId,
            [FromQuery] string storeNumber, [FromQuery] string terminalNumber,
            [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
        {
            // This overload is reached through the separate route clients/byCloud/id, because both
            // overloads accept the same HTTP verb. An empty Guid is treated as a missing value and
            // rejected with ArgumentNullException.
            if (licenseConsumerId == Guid.Empty)
                throw new ArgumentNullException("licenseConsumerId");

            if (string.IsNullOrEmpty(storeNumber))
                throw new ArgumentNullException("storeNumber");

            if (string.IsNullOrEmpty(terminalNumber))
                throw new ArgumentNullException("terminalNumber");

            if (string.IsNullOrEmpty(cloudApiKey))
                throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret))
                throw new ArgumentNullException("cloudApiSecret");

            return FiscalModuleManagement.CreateClientByCloud(licenseConsumerId, storeNumber, terminalNumber,
                cloudApiKey,
                cloudApiSecret);
        }

        /// <summary>
        /// Replaces the cloud credentials of an existing client and restarts its module. Unknown
        /// ids produce 404 rather than an exception. Empty ids or credentials still throw.
        /// </summary>
        [Route("clients/byCloud/{clientId}")]
        [HttpPut]
        public IActionResult UpdateClientByCloud([FromRoute] Guid clientId,
            [FromQuery] string cloudApiKey,
            [FromBody] string cloudApiSecret)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException("clientId");

            if (string.IsNullOrEmpty(cloudApiKey)) throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret)) throw new ArgumentNullException("cloudApiSecret");

            // The existence check runs before the update, so a missing client never reaches
            // UpdateClientByCloud.
            if (!FiscalModuleManagement.ClientExists(clientId))
                return new NotFoundResult();

            var updated = FiscalModuleManagement.UpdateClientByCloud(clientId, cloudApiKey, cloudApiSecret);

            // The restart runs only after the stored configuration has been changed. It uses the
            // id from the returned client, and is skipped when the update returns null.
            if (updated != null)
            {
                FiscalModuleCache.RestartFiscalModule(updated.UniqueClientId, cloudApiKey, cloudApiSecret);
            }

            return new OkResult();
        }

        /// <summary>
        /// Moves an existing client under another license consumer, store and terminal, using new
        /// cloud credentials. It follows the same 404-on-unknown-id rule as UpdateClientByCloud.
        /// </summary>
        [Route("clients/byCloud/{clientId}/move")]
        [HttpPut]
        public IActionResult MoveClientToByCloud([FromRoute] Guid clientId,
            [FromQuery] Guid licenseConsumerId,
            [FromQuery] string storeNumber, [FromQuery] string terminalNumber,
            [FromQuery] string cloudApiKey,
            [FromBody] string cloudApiSecret)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException("clientId");

            if (licenseConsumerId == Guid.Empty)
                throw new ArgumentNullException("licenseConsumerId");

            if (string.IsNullOrEmpty(storeNumber))
                throw new ArgumentNullException("storeNumber");

            if (string.IsNullOrEmpty(terminalNumber))
                throw new ArgumentNullException("terminalNumber");

            if (string.IsNullOrEmpty(cloudApiKey))
                throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret))
                throw new ArgumentNullException("cloudApiSecret");

            if (string.IsNullOrEmpty(cloudApiKey))
                throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret))
                throw new ArgumentNullException("cloudApiSecret");

            // Existence is checked only after all argument checks, so a bad argument throws even
            // for an unknown client.
            if (!FiscalModuleManagement.ClientExists(clientId))
                return new NotFoundResult();

            FiscalModuleManagement.MoveClientToCloud(clientId, licenseConsumerId, storeNumber, terminalNumber,
                cloudApiKey, cloudApiSecret);

            // The returned module is discarded; only the call into the cache with the new
            // credentials matters here.
            FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);

            return new OkResult();
        }

        /// <summary>
        /// Calls the cache with the supplied credentials and discards the result, returning nothing
        /// to the caller.
        /// </summary>
        [Route("cloud/connect")]
        [HttpPost]
        public void CloudConnect([FromQuery] Guid clientId,
            [FromQuery] string cloudApiKey,
            [FromBody] string cloudApiSecret)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException("clientId");

            if (string.IsNullOrEmpty(cloudApiKey)) throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret)) throw new ArgumentNullException("cloudApiSecret");

            FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);
        }

        /// <summary>
        /// Fetches a fresh license key through the fiscal module and writes it into the stored
        /// client configuration.
        /// </summary>
        [HttpPost]
        [Route("cloud/updateLicense")]
        public void UpdateLicense(
            [FromQuery] Guid clientId,
            [FromQuery] string cloudApiKey,
            [FromBody] string cloudApiSecret)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException("clientId");

            if (string.IsNullOrEmpty(cloudApiKey)) throw new ArgumentNullException("cloudApiKey");

            if (string.IsNullOrEmpty(cloudApiSecret)) throw new ArgumentNullException("cloudApiSecret");

            // The module must come from the cache before UpdateLicense can run on it, so an
            // unknown client fails here with InvalidOperationException.
            var fm = FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");

            var licenseKey = fm.UpdateLicense(cloudApiKey, cloudApiSecret, true);

            // A null or empty key aborts the request before the stored configuration is touched.
            if (string.IsNullOrEmpty(licenseKey))
                throw new InvalidOperationException("Error getting license key from cloud.");

            // The key is written into the configuration read from FiscalModuleManagement, not the
            // cached module, and then saved with UpdateClient.
            var client = FiscalModuleManagement.GetClient(clientId);

            if (client != null)
                client.LicenseKey = licenseKey;

            FiscalModuleManagement.UpdateClient(client);
        }

        #endregion

        #region Clients

        /// <summary>
        /// Returns client configuration by client id.
        /// </summary>
        /// <param name="clientId">Unique id of fiscal client. Returned when client was created.</param>
        /// <returns>Client configuration</returns>
        [Route("clients/{clientId}")]
        [HttpGet]
        public FiscalClient GetClient([FromRoute] Guid clientId)
        {
            // No empty-Guid check here: the id goes straight to FiscalModuleManagement and
            // whatever it returns is serialized.
            return FiscalModuleManagement.GetClient(clientId);
        }

        /// <summary>
        /// Returns client id by license consumer id, store number and terminal number.
        /// </summary>
        /// <returns>Client id</returns>
        [Route("clients/id")]
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(Guid))]
        [Produces("application/json")]
        public IActionResult GetClientId([FromQuery] Guid licenseConsumerId, [FromQuery] string storeNumber,
            [FromQuery] string terminalNumber)
        {
            // Resolves a client id from the three values that identify a terminal; all three are
            // required.
            if (licenseConsumerId == Guid.Empty)
                throw new ArgumentNullException("licenseConsumerId");

            if (string.IsNullOrEmpty(storeNumber))
                throw new ArgumentNullException("storeNumber");

            if (string.IsNullOrEmpty(terminalNumber))
                throw new ArgumentNullException("terminalNumber");

            // Linear search over every stored client with exact, case-sensitive string equality.
            // When duplicates exist, the first in list order wins. Example: consumer A, store
            // "01", terminal "7" does not match a client stored with terminal "07".
            var client = FiscalModuleManagement.GetClients().FirstOrDefault(f =>
                f.LicenseConsumerId == licenseConsumerId && f.StoreNumber == storeNumber &&
                f.TerminalNumber == terminalNumber);
            // client is null when nothing matched, which turns into a 404 with a text message
            // instead of a Guid.
            if (client?.UniqueClientId != null)
                return new ObjectResult(client.UniqueClientId);
            return new NotFoundObjectResult("No client found.");
        }

        /// <summary>
        /// Returns license consumer id by company identification.
        /// </summary>
        /// <returns>License consumer id</returns>
        [Route("clients/licenseConsumerId")]
        [HttpGet]
        [ProducesResponseType(200, Type = typeof(Guid))]
        [Produces("application/json")]
        public IActionResult GetLicenseConsumerId([FromQuery] CompanyIdentification.IdentificationType type,
            [FromQuery] string identification)
        {
            // The identification type is not checked; only the identification string must be
            // non-empty.
            if (string.IsNullOrEmpty(identification))
                throw new ArgumentNullException("identification");
            
            // A client matches when any one of its company identification entries has both the
            // requested type and the exact same string. Example: type T with "123" matches a
            // client whose list holds T "123" among other entries, but not one holding T " 123".
            var client = FiscalModuleManagement.GetClients().FirstOrDefault(f => f.CompanyIdentification.Any(a => a.Type == type && a.Identification == identification));

            // Returns the consumer id of the first matching client; when none matches, client is
            // null and the result is a 404.
            if (client?.LicenseConsumerId != null)
                return new OkObjectResult(client.LicenseConsumerId);
            return new NotFoundObjectResult("No license consumer found.");
        }

        /// <summary>
        /// Deletes client configuration file.
        /// </summary>
        /// <param name="clientId">Unique id of fiscal client. Returned when client was created.</param>
        /// <returns>Status code 200</returns>
        [Route("clients/{clientId}")]
        [HttpDelete]
        public StatusCodeResult DeleteClient([FromRoute] Guid clientId)
        {
            // There is no existence check, so the 200 below is returned whenever DeleteClient does
            // not throw, including for ids that have no stored configuration.
            FiscalModuleManagement.DeleteClient(clientId);

            return StatusCode(200);
        }

        /// <summary>
        /// Returns all client configurations.
        /// </summary>
        /// <returns>List of client configurations</returns>
        [Route("clients")]
        [HttpGet]
        public List<FiscalClient> GetClients()
        {
            return FiscalModuleManagement.GetClients();
        }

        /// <summary>
        /// Validates client configuration.
        /// </summary>
        /// <param name="client">Body parameter <see cref="Fiscalisation.Configuration.FiscalClient"/></param>
        /// <returns>Returns list of <see cref="Common.Validation.ValidationError"/></returns>
        [Route("clients/validate")]
        [HttpPost]
        public List<ValidationError> ValidateClient([FromBody] FiscalClient client)
        {
            // Only validates the posted configuration and returns its errors; nothing is stored.
            // The false argument is passed through to FiscalClient.Validate unchanged.
            return client.Validate(false);
        }

        #endregion

        #region eKasa client init and deinit

        /// <summary>
        /// Performs client initialization in case that FiscalModule is eKasa, creates receipt with <see cref="NullReceipt"/> type. 
        /// </summary>
        /// <param name="startDocument">Body parameter <see cref="Document"/></param>
        /// <returns>Returns <see cref="Fiscalisation.FiscalResponse"/> of receipt</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        [Route("clients/initialize")]
        [HttpPost]
        public FiscalResponse InitializeClient([FromBody] Document startDocument)
        {
            // The checks run in order: null body, empty client id, then document type. A
            // non-NullReceipt document is rejected with ArgumentOutOfRangeException before any
            // module lookup.
            if (startDocument == null)
                throw new ArgumentNullException("startDocument");

            if (startDocument.UniqueClientId == Guid.Empty)
                throw new ArgumentException("UniqueClientId must not be empty");

            if (startDocument.DocumentType != DocumentType.NullReceipt)
                throw new ArgumentOutOfRangeException("startDocument", "Document type of startDocument must be NullReceipt.");

            // Empty strings are passed in place of cloud credentials. This endpoint and the other
            // module-lookup endpoints below send no key or secret of their own.
            var fm = FiscalModuleCache.GetTrustedFiscalModule(startDocument.UniqueClientId, "", "", false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {startDocument.UniqueClientId} does not exist.");

            // The response is whatever FiscalResponse the module's InitializeClient produces for
            // the null receipt.
            return fm.InitializeClient(startDocument);
        }

        /// <summary>
        /// Performs client deinitialization in case that FiscalModule is eKasa, creates receipt with <see cref="NullReceipt"/> type. 
        /// </summary>
        /// <param name="endDocument">Body parameter <see cref="Document"/></param>
        /// <returns>Returns <see cref="Fiscalisation.FiscalResponse"/> of receipt</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        [Route("clients/decommission")]
        [HttpPost]
        public FiscalResponse DecommissionClient([FromBody] Document endDocument)
        {
            // Mirrors InitializeClient with the same check order and exception types, but ends by
            // calling DecommissionClient on the module.
            if (endDocument == null)
                throw new ArgumentNullException("endDocument");

            if (endDocument.UniqueClientId == Guid.Empty)
                throw new ArgumentException("UniqueClientId must not be empty");

            if (endDocument.DocumentType != DocumentType.NullReceipt)
                throw new ArgumentOutOfRangeException("endDocument", "Document type of startDocument must be NullReceipt.");

            // A null module means the cache could not provide one for this id. It is reported as
            // InvalidOperationException rather than 404.
            var fm = FiscalModuleCache.GetTrustedFiscalModule(endDocument.UniqueClientId, "", "", false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {endDocument.UniqueClientId} does not exist.");

            return fm.DecommissionClient(endDocument);
        }
        #endregion
     
        #region Global short ID

        /// <summary>
        /// Method for activation global short id in case that provider is Chorvátsko.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        [HttpPost]
        [Route("clients/{clientId}/globalShortId")]
        public string ActivateGlobalShortId([FromRoute] Guid clientId)
        {
            // Returns the string produced by the module's ActivateGlobalShortId unchanged; the
            // controller does not inspect it.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException("clientId");

            var fm = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");

            return fm.ActivateGlobalShortId();
        }

        #endregion

        #region Certificate

        /// <summary>
        /// Method to allow import certificate from third party source to trusted fiscal module.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        [HttpPost]
        [Route("clients/{clientId}/certificate")]
        public void StoreExternalCertificate([FromRoute] Guid clientId, IFormFile pfxFile, [FromHeader] string pfxPassword, [FromQuery] bool overwrite = false, [FromQuery] string certificateId = null)
        {
            // The PFX arrives as an uploaded form file and its password in a request header. Both
            // are required, and an empty password is rejected.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException("clientId");

            if (pfxFile == null)
                throw new ArgumentNullException("pfxFile");

            if (string.IsNullOrEmpty(pfxPassword))
                throw new ArgumentNullException("pfxPassword");

            // The module must be fetched before the certificate can be handed to its
            // implementation, so an unknown client fails here.
            var fm = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");

            // The upload stream is opened here and passed on directly. overwrite defaults to false
            // and certificateId to null when the query omits them.
            fm.ModulImplementation.StoreExternalCertificate(pfxFile.OpenReadStream(), pfxPassword, overwrite, certificateId);
        }

        /// <summary>
        /// Method to allow import certificate from third party source to trusted fiscal module.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        [HttpPut]
        [Route("clients/{clientId}/certificate")]
        public void UpdateExternalCertificate([FromRoute] Guid clientId, [FromQuery] string certificateName = null, [FromQuery] bool overWrite = false)
        {
            // Unlike StoreExternalCertificate, no file is sent. certificateName may be null, and
            // is passed with overWrite and an empty string to the module's
            // DownloadExternalCertificate.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException("clientId");

            var fm = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);

            if (fm == null)
                throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");

            fm.ModulImplementation.DownloadExternalCertificate(certificateName, overWrite, "");
        }
        #endregion

        #region Licensing

        /// <summary>
        /// Checks if an access license is stored in the local client configuration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpGet]
        [Route("clients/{clientId}/licenses/accessLicense")]
        public bool HasAccessLicense([FromRoute] Guid clientId, [Required][FromQuery]string accessLicenseId)
        {
            // [Required] marks the parameter for model validation, and the explicit check below
            // also rejects an empty string with ArgumentNullException.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException("clientId");

            if (string.IsNullOrEmpty(accessLicenseId))
                throw new ArgumentNullException("accessLicenseId");

            // The check reads the stored configuration through FiscalModuleManagement and does not
            // go through the module cache.
            var client = FiscalModuleManagement.GetClient(clientId);

            // A missing client throws KeyNotFoundException, unlike the module-based endpoints,
            // which throw InvalidOperationException for the same case.
            if (client == null)
                throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");

            return client.HasAccessLicense(accessLicenseId);
        }

        /// <summary>
        /// Checks if a license is stored in the local client configuration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpGet]
        [Route("clients/{clientId}/licenses/license")]
        public bool HasLicense([FromRoute] Guid clientId, [Required][FromQuery]string licenseId)
        {
            // Same flow as HasAccessLicense, but asks the stored configuration for a license id
            // instead of an access license id.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException("clientId");

            if (string.IsNullOrEmpty(licenseId))
                throw new ArgumentNullException("licenseId");

            var client = FiscalModuleManagement.GetClient(clientId);

            // As in HasAccessLicense, an unknown id raises KeyNotFoundException rather than
            // returning false.
            if (client == null)
                throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");

            return client.HasLicense(licenseId);
        }
        #endregion
    }
}
