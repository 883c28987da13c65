/*
 * Holds the discovery metadata, reads endpoint URLs from its openid-configuration and
 * access-configuration sections, and records an expiry in Unix seconds.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient 
{
    public class Metadata {
        private JObject metadata;
        private long expiry;

        public Metadata ( JObject metadata) 
        {
            this.metadata = metadata;
            // Unix seconds plus META_DATA_CACHE_TTL_DEFAULT, 86400, one day. Example: created at
            // 1000 gives an expiry of 87400.
            this.expiry = DateTimeOffset.Now.ToUnixTimeSeconds() + Constants.META_DATA_CACHE_TTL_DEFAULT;
        }
        public long getExpiry() 
        {
            return this.expiry;
        }
	    public String getAuthorizationUrl () 
        {
            // A missing section or key makes ToString run on null and throw
            // NullReferenceException, as in the other URL getters.
            return metadata["openid-configuration"]["authorization_endpoint"].ToString();
        }
	    public String getTokenUrl () 
        {
            return metadata["openid-configuration"]["token_endpoint"].ToString();
        }
        public String getJwksUrl () 
        {
            return metadata["openid-configuration"]["jwks_uri"].ToString();
        }
        public String getAsserterUrl()
        {
            return metadata["access-configuration"]["asserter_endpoint"].ToString();
        }
        public JObject getMetadata () 
        {
            return metadata;
        }

        public String getTokenIssuer()
        {
            // Only this getter tolerates a missing issuer key and returns null, which makes
            // verifyToken fall back to the TokenIssuer option.
            return metadata["openid-configuration"]["issuer"]?.ToString();
        }
    }
}
