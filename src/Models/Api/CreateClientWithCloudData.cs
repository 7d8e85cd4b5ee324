/*
 * Request body carrying a fiscal client's configuration together with license strings and a cloud
 * API key and secret.
 */
using NorleZo.Fiscalisation.Configuration;
using System.Collections.Generic;

namespace NorleZo.FiscalService.Base.Models.Api
{
    public class CreateClientWithCloudData
    {
        public FiscalClient FiscalClient { get; set; }
        public List<string> Licenses { get; set; }
        public string CloudApiKey { get; set; }
        public string CloudApiSecret { get; set; }
    }
}
