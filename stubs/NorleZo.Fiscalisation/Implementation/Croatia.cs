// Stand-in for the vendor library's Croatian fiscal module implementation (global short id only).
using NorleZo.Fiscalisation.Implementation.NoFiscalisation;

namespace NorleZo.Fiscalisation.Implementation.Croatia
{
    public class TrustedFiscalModuleCroatia(TrustedFiscalModule module) : TrustedFiscalModuleNoFiscalisation(module)
    {
        /// <summary>Has the cloud issue the client's global short id and keeps it in the client configuration.</summary>
        public override string ActivateGlobalShortId()
        {
            var shortId = Module.Cloud.IssueGlobalShortId(Module.UniqueClientId);
            var client = Module.FiscalClient;
            client.FiscalModulImplementationConfiguration = new ClientConfigurationCroatia { GlobalShortId = shortId };
            Module.SaveClient(client);
            return shortId;
        }
    }
}
