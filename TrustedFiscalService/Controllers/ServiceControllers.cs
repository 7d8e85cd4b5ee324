using Microsoft.Extensions.Logging;
using NorleZo.FiscalService.Base.Controllers;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.FiscalService.Controllers
{
    public class ServiceInformationController(ILogger<InformationController> logger, ConfigurationProviderBase fileConfigurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings)
        : InformationController(logger, fileConfigurationProvider, fiscalModuleCache, appSettings);

    public class ServiceManagementController(ILogger<ManagementController> logger, ConfigurationProviderBase configurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings, CloudService cloudService)
        : ManagementController(logger, configurationProvider, fiscalModuleCache, appSettings, cloudService);

    public class ServiceManagementController_Denmark(ILogger<ManagementController_Denmark> logger, ITrustedFiscalModuleService fiscalModuleCache)
        : ManagementController_Denmark(logger, fiscalModuleCache);

    public class ServiceManagementController_Germany(ILogger<ManagementController_Germany> logger, ITrustedFiscalModuleService fiscalModuleCache)
        : ManagementController_Germany(logger, fiscalModuleCache);
}
