// Stand-in for the vendor library's per-country client configurations.
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.Fiscalisation.Implementation.NoFiscalisation { public class ClientConfigurationNoFiscalisation : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Bulgaria { public class ClientConfigurationBulgaria : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Denmark { public class ClientConfigurationDenmark : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.France { public class ClientConfigurationFrance : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Poland { public class ClientConfigurationPoland : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Sweden { public class ClientConfigurationSweden : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Romania { public class ClientConfigurationRomania : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Spain { public class ClientConfigurationSpain : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Italy { public class ClientConfigurationItaly : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Serbia { public class ClientConfigurationSerbia : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Lithuania { public class ClientConfigurationLithuania : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Hungary { public class ClientConfigurationHungary : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Slovenia { public class ClientConfigurationSlovenia : IFiscalImplementationConfiguration; }
namespace NorleZo.Fiscalisation.Implementation.Canada { public class ClientConfigurationCanada : IFiscalImplementationConfiguration; }

namespace NorleZo.Fiscalisation.Implementation.Croatia
{
    public class ClientConfigurationCroatia : IFiscalImplementationConfiguration
    {
        public string GlobalShortId { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Implementation.Austria
{
    public class ClientConfigurationAustria : IFiscalImplementationConfiguration
    {
        public string AesKey { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Implementation.Germany
{
    public class ClientConfigurationGermany : IFiscalImplementationConfiguration
    {
        public Tse.TseDriver TseDriver { get; set; }
        public string TseDirectory { get; set; }
    }
}
