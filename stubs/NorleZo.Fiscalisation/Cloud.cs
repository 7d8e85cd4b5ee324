// Stand-in for the vendor's cloud and licence server: plain local replacements, data kept in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorleZo.Common.Utils;

namespace NorleZo.Fiscalisation.Cloud
{
    /// <summary>
    /// Stand-in for the vendor's cloud. Sign-in accepts any non-empty key and secret; global short
    /// ids and certificate files are served from its folder.
    /// </summary>
    public class CloudService(string cloudDirectory)
    {
        public bool Connect(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret) =>
            !string.IsNullOrEmpty(cloudApiKey) && !string.IsNullOrEmpty(cloudApiSecret);

        /// <summary>The client's global short id: the next free number, the same again for the same client.</summary>
        public string IssueGlobalShortId(Guid uniqueClientId)
        {
            lock (this)
            {
                var path = Path.Combine(cloudDirectory, "globalShortIds.json");
                var issued = File.Exists(path) ? JsonHelper.ReadFile<Dictionary<Guid, int>>(path) : [];
                if (!issued.TryGetValue(uniqueClientId, out var shortId))
                {
                    issued[uniqueClientId] = shortId = issued.Values.DefaultIfEmpty(0).Max() + 1;
                    JsonHelper.WriteFile(path, issued);
                }
                return shortId.ToString();
            }
        }

        /// <summary>The named certificate file (&lt;name&gt;.pfx) of the cloud's certificate store.</summary>
        public byte[] GetCertificate(string certificateName) =>
            File.ReadAllBytes(Path.Combine(cloudDirectory, "certificates", certificateName + ".pfx"));
    }
}

namespace NorleZo.Fiscalisation.Licensing
{
    /// <summary>Stand-in for the vendor's licence server: it always refuses, so no licence key is issued.</summary>
    public static class LicenseServer
    {
        public static string RequestLicenseKey(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret) => null;
    }
}
