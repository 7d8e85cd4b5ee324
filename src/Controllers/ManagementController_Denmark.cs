/*
 * Provides authorized SAF-T helper endpoints under /api/v1/management/denmark that take no client
 * id: signature verification, building the signature raw data, and audit-file validation. Each
 * endpoint delegates to static Danish fiscal code. The class is abstract, so its routes serve
 * through a derived controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Implementation.Denmark;
using NorleZo.Fiscalisation.Implementation.Denmark.Model;
namespace NorleZo.FiscalService.Base.Controllers;

[Route("/api/v1/management/denmark")]
[Authorize]
public abstract class ManagementController_Denmark : BaseController
{
    public ManagementController_Denmark(ILogger<ManagementController_Denmark> logger, ITrustedFiscalModuleService fiscalModuleCache) 
        : base(logger, fiscalModuleCache)
    {
    }

    [Route("saft/signatures/verify")]
    [HttpPost]
    public bool VerifyCashTransactionSignature(
        [FromBody] string cashTransaction,
        string previousSignature,
        string uniqueCashRegisterId,
        string businessIdentificationNumber)
    {
        // The body carries the cash transaction. The other three values bind without an explicit
        // source and are forwarded unchanged.
        return TrustedFiscalModuleDenmark.VerifyCashTransactionSignature(
            cashTransaction, previousSignature, uniqueCashRegisterId, 
            businessIdentificationNumber);
    }

    [Route("saft/signatures/rawdata")]
    [HttpPost]
    public string GetCashTransactionSignatureRawData(
        [FromBody] string cashTransaction,
        string previousSignature,
        string uniqueCashRegisterId, 
        string businessIdentificationNumber)
    {
        auditfileCompanyLocationCashregisterCashtransaction? cashTransactionFile = null;
        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host does not know this
        // time zone id. The same applies to validation below.
        var centralEuropeanTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
        return TrustedFiscalModuleDenmark.GetSignatureRawData(cashTransaction, previousSignature, uniqueCashRegisterId, businessIdentificationNumber, out cashTransactionFile, centralEuropeanTimeZone);
    }
    
    [Route("saft/validate")]
    [HttpPost]
    public List<ValidationError> ValidateAuditFile(IFormFile zipFile)
    {
        
        if (zipFile == null)
            throw new ArgumentNullException(nameof(zipFile));

        // The uploaded zip is read straight from the form file's stream. Every audit file it
        // contains is validated against Central European time, and the result lists the validation
        // errors found.
        var auditFiles = SaftStorageConnector.GetAuditFilesFromZipStream(zipFile.OpenReadStream());
        return AuditFileValidation.ValidateAuditFiles(auditFiles, TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time"));
    }
}
