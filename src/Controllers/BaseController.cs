using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Fiscalisation;
using System;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Base for controllers that resolve a client's fiscal module through the shared service.
    /// </summary>
    public abstract class BaseController : ControllerBase
    {
        protected ILogger Logger;
        protected readonly ITrustedFiscalModuleService FiscalModuleCache;

        protected BaseController(
            ILogger logger,
            ITrustedFiscalModuleService fiscalModuleCache)
        {
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.FiscalModuleCache = fiscalModuleCache ?? throw new ArgumentNullException(nameof(fiscalModuleCache));
        }

        /// <summary>
        /// Returns false when the client is unknown or its module implementation is not of the
        /// requested type.
        /// </summary>
        protected bool GetFiscalModuleImplementation<TFiscalModuleImplementation>(
            Guid clientId,
            out TFiscalModuleImplementation fiscalModuleImplementation)
                where TFiscalModuleImplementation : class, IFiscalModulImplementation
        {
            // An empty client id is rejected as ArgumentNullException, which the exception
            // middleware turns into 422.
            if (clientId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(clientId));
            }
            // The call is made with two empty strings and false. An unknown client yields no
            // module and the "as" cast yields null when the type does not match; both return false.
            TFiscalModuleImplementation modulImplementation =
                this.FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false)
                ?.ModulImplementation as TFiscalModuleImplementation;
            if (modulImplementation != null)
            {
                fiscalModuleImplementation = modulImplementation;
                return true;

            }
            fiscalModuleImplementation = null;
            return false;
        }
    }
}
