/*
 * Exposes authorized Germany management endpoints under /api/v1/management/germany for a client's
 * TSE and its exports. Each endpoint rejects an empty client id, asks the base class for the
 * client's German fiscal module, and works on the module or its Tse member. Unknown clients are
 * handled in three ways: the connect test returns without doing anything, the client list and
 * status return an empty list or Offline, and every other endpoint throws KeyNotFoundException.
 * The class is abstract, so it serves through a derived controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Implementation.Germany;
using NorleZo.Fiscalisation.Implementation.Germany.Tse;

namespace NorleZo.FiscalService.Base.Controllers;

[Route("/api/v1/management/germany")]
[Authorize]
public abstract class ManagementController_Germany : BaseController
{
    public ManagementController_Germany(ILogger<ManagementController_Germany> logger, ITrustedFiscalModuleService fiscalModuleCache)
        : base(logger, fiscalModuleCache)
    {
    }

    [Route("{clientId}/tse/connectTest")]
    [HttpPut]
    public void ConnectTest(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        // A client without a German module returns without error, so a successful response alone
        // does not show that a TSE was reached.
        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
        {
            trustedFiscalModule.Tse.ConnectTest();
        }
    }
    
    [Route("{clientId}/tse/listClients")]
    [HttpGet]
    public List<string> ListTseClientIds(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.Tse.ListRegisteredClients();
        
        // An unknown client yields an empty list rather than an exception.
        return new List<string>();
    }
    
    [Route("{clientId}/tse/status")]
    [HttpGet]
    public TseStatus GetTseStatus(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.Tse.Status;
        
        // A missing client reports Offline instead of throwing.
        return TseStatus.Offline;
    }

    [Route("{clientId}/tse/tar")]
    [HttpGet]
    public FileStreamResult ExportFullTar(
        [FromRoute] Guid clientId,
        [FromQuery] bool deleteData = false)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
        {
            // The tar is written into memory first, and the export session is committed only
            // afterwards, with deleteData passed on to the commit. If the export throws, no commit
            // happens. The stream is then rewound so the response starts at byte zero.
            var exportStream = new MemoryStream();
            var sessionId = trustedFiscalModule.Tse.ExportFullTar(exportStream);
            
            trustedFiscalModule.Tse.CommitTarExport(sessionId, deleteData);
            
            exportStream.Seek(0, SeekOrigin.Begin);
            return new FileStreamResult(exportStream, "application/octet-stream");
        }
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [Route("{clientId}/taxonomy")]
    [HttpGet]
    public FileStreamResult ExportTaxonomy(
        [FromRoute] Guid clientId,
        [Required, FromQuery] DateTime fromDate,
        [Required, FromQuery] DateTime tillDate,
        [FromQuery] int type = 0)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        // Both dates must be later than midnight on the last day of 2015 and not after the current
        // local time. For example, midnight on that last day fails, while any later moment passes.
        if (fromDate <= new DateTime(2015, 12, 31) || fromDate > DateTime.Now)
            throw new ArgumentOutOfRangeException();
        
        if (tillDate <= new DateTime(2015, 12, 31) || tillDate > DateTime.Now)
            throw new ArgumentOutOfRangeException();

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
        {
            var exportStream = new MemoryStream();
            // type defaults to 0 and goes to the module unchanged.
            trustedFiscalModule.ExportTaxonomy(exportStream, fromDate, tillDate, type);
            exportStream.Seek(0, SeekOrigin.Begin);
            return new FileStreamResult(exportStream, "application/octet-stream");
        }
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [Route("{clientId}/tse/listTransactions")]
    [HttpGet]
    public List<long> ListStartedTransactions(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.Tse.ListStartedTransactions(clientId);
        
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }

    [Route("{clientId}/tse/listTransactions")]
    [HttpDelete]
    public List<FiscalResponse> CancelStartedTransactions(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.CancelOpenTransactions();
        
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [HttpGet]
    [Route("{clientId}/tse/openOfflineSignatures/count")]
    public int GetTseOpenOfflineSignatureCount(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.GetTseOpenofflineSignatureCount();
        
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [HttpGet]
    [Route("{clientId}/tse/openOfflineSignatures")]
    public List<long> GetTseOpenOfflineSignatures(
        [FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
            return trustedFiscalModule.GetOpenOfflineSignatures();
        
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [HttpPut]
    [Route("{clientId}/tse/openOfflineSignatures")]
    public void ProcessTseOpenOfflineSignatures(
        [FromRoute] Guid clientId,
        [FromQuery] int count)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        // Only -1 or a positive count passes. For example, -2 and 0 are rejected, while -1, 1 and
        // 5 are accepted; per the message, -1 means process all.
        if (count < -1 || count == 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Count must be -1 (process all) or greater 0.");

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
        {
            trustedFiscalModule.ProcessTseOpenOfflineSignatures(count);
            return;
        }
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
    
    [HttpPut]
    [Route("{clientId}/tse/replace")]
    public void ReplaceTse(
        [FromRoute] Guid clientId,
        [FromQuery, Required] TseDriver tseDriver,
        [FromQuery] bool forceReplace = false)
    {
        if (clientId == Guid.Empty)
            throw new ArgumentNullException(nameof(clientId));

        if (GetFiscalModuleImplementation<TrustedFiscalModuleGermany>(clientId, out var trustedFiscalModule))
        {
            // forceReplace defaults to false, and both values go to the module unchanged.
            trustedFiscalModule.ReplaceTse(tseDriver, forceReplace);
            return;
        }
        throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
    }
}
