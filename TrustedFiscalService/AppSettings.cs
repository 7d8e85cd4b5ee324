using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.FiscalService
{
    /// <summary>Settings of the service, bound from appsettings.json.</summary>
    public class AppSettings : IAppSettings
    {
        /// <summary>Folder of the client configuration files.</summary>
        public string ConfigurationDirectory { get; set; }
        /// <summary>Folder of the fiscal modules' data.</summary>
        public string DataDirectory { get; set; }
        /// <summary>Folder of the cloud stand-in's data.</summary>
        public string CloudDirectory { get; set; }
        /// <summary>User name of the Basic authentication.</summary>
        public string UserName { get; set; }
        /// <summary>Password of the Basic authentication.</summary>
        public string Password { get; set; }
        public ProxyConfiguration ProxyConfiguration { get; set; }
    }
}
