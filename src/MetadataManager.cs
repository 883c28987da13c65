using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace IDCSClient
{
    /// <summary>
    /// Fetches the discovery metadata from BaseUrl and keeps each Metadata, per BaseUrl and
    /// tenant, until its expiry has passed.
    /// </summary>
    public class MetadataManager
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly ConcurrentDictionary<string, Metadata> metadataCache = new ConcurrentDictionary<string, Metadata>();
        private Dictionary<string, string> options;
        private String tenant;

        /// <summary>
        /// A tenant that is not null is sent in the Constants.TENANT_HEADER_KEY header.
        /// </summary>
        public MetadataManager(Dictionary<string, string> options, String tenant)
        {
            this.options = options;
            this.tenant = tenant;
        }

        public Metadata getMetaData()
        {
            String url = options[Constants.BASE_URL] + Constants.DISCOVERY_PATH;
            String cacheKey = url + "|" + tenant;
            Metadata metadata;
            if (metadataCache.TryGetValue(cacheKey, out metadata) && metadata.getExpiry() > DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                return metadata;
            }

            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (tenant != null)
            {
                headers[Constants.TENANT_HEADER_KEY] = tenant;
            }
            metadata = new Metadata(JObject.Parse(Utils.httpGet(url, headers)));
            metadataCache[cacheKey] = metadata;
            log.Debug("Fetched Metadata from " + url);
            return metadata;
        }
    }
}
