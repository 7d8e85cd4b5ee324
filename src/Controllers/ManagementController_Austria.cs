/*
 * Exposes authorized HTTP management endpoints under /api/v1/management/austria for Austrian
 * fiscal clients. The AES key endpoints read and persist client configuration through a
 * FiscalModuleManagement instance that the constructor builds. Every other endpoint resolves the
 * client's Austrian fiscal module through _getTrustedFiscalModuleAustria and forwards its
 * arguments to it. Every endpoint rejects an empty client id first, and a failed module lookup
 * ends in KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Implementation.Austria;
using NorleZo.Fiscalisation.Implementation.Austria.Dep;
using NorleZo.Fiscalisation.Implementation.Austria.FonService;
using NorleZo.Fiscalisation.Implementation.Austria.Model;
using NorleZo.Fiscalisation.Implementation.Denmark;
using NorleZo.Fiscalisation.Implementation.Denmark.Model;
using NorleZo.Fiscalisation.Implementation.Germany;

namespace NorleZo.FiscalService.Base.Controllers
{
    [Route("/api/v1/management/austria")]
    [Authorize]
    public class ManagementController_Austria : BaseController
    {
        /// <summary>
        /// Client configuration store used only by the two AES key endpoints. Each controller
        /// instance builds its own copy in the constructor.
        /// </summary>
        readonly FiscalModuleManagement _fiscalModuleManagement;
        /// <summary>
        /// A null configuration provider is rejected here. A null appSettings only means a null
        /// proxy configuration is passed on to FiscalModuleManagement.
        /// </summary>
        public ManagementController_Austria(ILogger<ManagementController_Austria> logger, ConfigurationProviderBase fileConfigurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings)
            : base(logger, fiscalModuleCache)
        {
            if (fileConfigurationProvider == null)
                throw new ArgumentNullException(nameof(fileConfigurationProvider));
            
            _fiscalModuleManagement = new FiscalModuleManagement(logger, fileConfigurationProvider, "", appSettings?.ProxyConfiguration);
        }

        [Route("{clientId}/aes")]
        [HttpPost]
        public string CreateAesKey([FromRoute] Guid clientId)
        {
            // Returns the client's existing AES key unchanged, or generates, stores and returns a
            // new one, so repeated POSTs yield the same key. The empty Guid is rejected before any
            // lookup.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));
            var fiscalClient = _fiscalModuleManagement.GetClient(clientId);
            // Only Austrian clients may hold this key, so other countries are refused before their
            // configuration is touched.
            if (fiscalClient.FiscalCountry != FiscalCountry.Austria)
                throw new InvalidOperationException("Client is no austrian client.");
            
            ClientConfigurationAustria? implementationConfiguration;
            // A client without implementation configuration gets a fresh Austrian configuration
            // attached in memory. It is persisted only if a key is then generated below. A
            // configuration of another type is an error.
            if (fiscalClient.FiscalModulImplementationConfiguration == null)
            {
                implementationConfiguration = new ClientConfigurationAustria();
                fiscalClient.FiscalModulImplementationConfiguration = implementationConfiguration;
            }
            else if (fiscalClient.FiscalModulImplementationConfiguration is ClientConfigurationAustria austriaConfiguration)
                implementationConfiguration = austriaConfiguration;
            else
                throw new InvalidOperationException("Client configuration is no austrian client configuration");

            // An existing key returns at once without calling UpdateClient, so nothing is written.
            if (!string.IsNullOrEmpty(implementationConfiguration.AesKey))
                return implementationConfiguration.AesKey;
            
            // The key is set on the attached configuration before UpdateClient runs, so the
            // persisted client carries it.
            implementationConfiguration.AesKey = RevenueEncryption.GenerateBase64Key();
            _fiscalModuleManagement.UpdateClient(fiscalClient);

            return implementationConfiguration.AesKey;
        }
        
        [Route("{clientId}/aes")]
        [HttpGet]
        public string GetAesKey([FromRoute] Guid clientId)
        {
            // Read-only counterpart of CreateAesKey: this method never generates or persists a
            // key.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var fiscalClient = _fiscalModuleManagement.GetClient(clientId);
            if (fiscalClient.FiscalCountry != FiscalCountry.Austria)
                throw new InvalidOperationException("Client is no austrian client.");
            
            // An Austrian configuration returns its stored key as is. A configuration of another
            // type throws. A client with no configuration at all falls through to an empty string.
            if (fiscalClient.FiscalModulImplementationConfiguration is ClientConfigurationAustria implementationConfiguration)
                return implementationConfiguration.AesKey;
            if (fiscalClient.FiscalModulImplementationConfiguration != null)
                throw new InvalidOperationException("Client configuration is no austrian client configuration");

            return "";
        }

        [Route("{clientId}/dep")]
        [HttpGet]
        public Dep ExportDep(
            [FromRoute] Guid clientId, 
            [Required, FromQuery] DateTime fromDate, 
            [Required, FromQuery] DateTime tillDate)
        {
            // Both dates come from the query and are marked required. The returned DEP object is
            // serialized by MVC.
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            return _getTrustedFiscalModuleAustria(clientId).ExportDep(fromDate, tillDate);
        }
        
        [Route("{clientId}/dep131")]
        [HttpGet]
        public FileStreamResult ExportDep131(
            [FromRoute] Guid clientId, 
            [Required, FromQuery] DateTime fromDate, 
            [Required, FromQuery] DateTime tillDate)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var trustedFiscalModule = _getTrustedFiscalModuleAustria(clientId);

            // The module writes the export into an in-memory stream, which is rewound before it is
            // returned. FileStreamResult copies from the stream's current position, so without the
            // Seek the download would be empty.
            var exportStream = new MemoryStream();
            trustedFiscalModule.ExportDep131(fromDate, tillDate, exportStream);
            exportStream.Seek(0, SeekOrigin.Begin);
            // The download name joins the client id and a local 14-digit yyyyMMddHHmmss timestamp,
            // with the .dep131 extension.
            return new FileStreamResult(exportStream, "application/octet-stream")
            {
                FileDownloadName = $"export_{clientId}_{DateTime.Now:yyyyMMddHHmmss}.dep131",
            };
        }
        
        [Route("{clientId}/dep/startReceipt")]
        [HttpGet]
        public string GetStartReceipt(
            [FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            return _getTrustedFiscalModuleAustria(clientId).GetStartReceipt();
        }
        
        [Route("{clientId}/dep/monthReceipts")]
        [HttpGet]
        public List<string> GetMonthReceipts(
            [FromRoute] Guid clientId,
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? tillDate)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            // Each monthly result from the module is turned into text with ToString. Both date
            // bounds are optional and are passed on as null when absent.
            return _getTrustedFiscalModuleAustria(clientId)
                .GetMonthReceipts(fromDate, tillDate)
                .Select(s => s.ToString())
                .ToList();
        }
        
        [Route("{clientId}/fon/certificate")]
        [HttpGet]
        public List<SignatureDeviceActivated> GetSecurityCertificatesActivated(
            [FromRoute] Guid clientId,
            [FromQuery] bool registerIfNot = false)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var fiscalModuleAustria = _getTrustedFiscalModuleAustria(clientId);

            // The module receives the same registerIfNot flag. If that yields exactly one
            // certificate, it is also registered by its serial; with zero or several, nothing is
            // registered here. The list obtained before registration is returned, and the
            // registration result is not part of the response.
            var activatedCertificates = fiscalModuleAustria.GetSecurityCertificatesActivated(registerIfNot);
            if (registerIfNot && activatedCertificates.Count == 1)
                fiscalModuleAustria.RegisterSecurityCertificate(activatedCertificates[0].CertificateSerial);
            
            return activatedCertificates;
        }

        [Route("{clientId}/fon/certificate")]
        [HttpPost]
        public bool RegisterSecurityCertificate(
            [FromRoute] Guid clientId,
            [FromQuery] string? certificateSerial = null)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var fiscalModuleAustria = _getTrustedFiscalModuleAustria(clientId);

            // A missing serial stays null and is forwarded as is.
            return fiscalModuleAustria.RegisterSecurityCertificate(certificateSerial);
        }
        
        [Route("{clientId}/fon/certificate")]
        [HttpPut]
        public bool RecommissioningSecurityCertificate(
            [FromRoute] Guid clientId,
            DateTime recommissionDate,
            [FromQuery] string? certificateSerial = null,
            bool useConfiguration = true)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var fiscalModuleAustria = _getTrustedFiscalModuleAustria(clientId);

            // recommissionDate and useConfiguration carry no binding-source attribute, unlike the
            // serial. All three values are forwarded unchanged.
            return fiscalModuleAustria.RecommissioningSecurityCertificate(recommissionDate, certificateSerial, useConfiguration);
        }

        [Route("{clientId}/fon/certificate")]
        [HttpDelete]
        public bool UnRegisterSecurityCertificate(
            [FromRoute] Guid clientId,
            [FromQuery] SecurityCertificateDropoutReason reason,
            [FromQuery] string? certificateSerial = null)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            var fiscalModuleAustria = _getTrustedFiscalModuleAustria(clientId);

            // The dropout reason and the optional serial are forwarded unchanged.
            return fiscalModuleAustria.UnRegisterSecurityCertificate(reason, certificateSerial);
        }
        
        [Route("{clientId}/fon/document")]
        [HttpGet]
        public bool CheckLastDocumentValidatedOnFon([FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            // Asks about the module's last signed document, so the caller passes no document.
            return _getTrustedFiscalModuleAustria(clientId)
                .CheckLastSignedDocumentValidatedOnFon();
        }

        [Route("{clientId}/fon/document/{depDocument}")]
        [HttpGet]
        public bool CheckDocumentValidatedOnFon(
            [FromRoute] Guid clientId,
            [FromRoute] string depDocument)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));
            // The document comes from the route, and an empty value is rejected before the module
            // lookup.
            if (string.IsNullOrEmpty(depDocument))
                throw new ArgumentNullException(nameof(depDocument));
            
            return _getTrustedFiscalModuleAustria(clientId)
                .CheckDocumentValidatedOnFon(depDocument);
        }

        [Route("{clientId}/fon/cashregister")]
        [HttpGet]
        public bool GetCashRegisterActivated(
            [FromRoute] Guid clientId,
            [FromQuery] bool expectedResponse)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            // expectedResponse is forwarded unchanged, and the endpoint returns the module's
            // boolean.
            return _getTrustedFiscalModuleAustria(clientId).GetCashRegisterActivated(expectedResponse);
        }

        [Route("{clientId}/fon/cashregister")]
        [HttpPost]
        public bool RegisterCashRegister(
            [FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            return _getTrustedFiscalModuleAustria(clientId).RegisterCashRegister();
        }
        
        [Route("{clientId}/fon/cashregister")]
        [HttpPut]
        public bool RecommissioningCashRegister(
            [FromRoute] Guid clientId,
            [FromQuery] DateTime recommissionDate)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            // The recommission date is taken from the query and forwarded unchanged.
            return _getTrustedFiscalModuleAustria(clientId).RecommissioningCashRegister(recommissionDate);
        }
        
        [Route("{clientId}/fon/cashregister")]
        [HttpDelete]
        public bool UnregisterCashRegister(
            [FromRoute] Guid clientId,
            [FromQuery] CashRegisterDropoutReason? reason = null,
            DateTime? fromDate = null)
        {
            if (clientId == Guid.Empty)
                throw new ArgumentNullException(nameof(clientId));

            // Both reason and fromDate may be null and are forwarded as such.
            return _getTrustedFiscalModuleAustria(clientId).UnregisterCashRegister(reason, fromDate);
        }
        
        private TrustedFiscalModuleAustria _getTrustedFiscalModuleAustria(Guid clientId)
        {
            // Shared lookup for every DEP and FON endpoint. The base class resolves the client's
            // module as the Austrian type, and a false result becomes KeyNotFoundException, which
            // the endpoints let propagate.
            if (GetFiscalModuleImplementation<TrustedFiscalModuleAustria>(clientId, out var trustedFiscalModule))
                return trustedFiscalModule;

            throw new KeyNotFoundException($"Client with id '{clientId}' not found or no austrian client.");
        }
    }
}
