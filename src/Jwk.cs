using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient
{
    /// <summary>
    /// Wraps a JWK set and stamps it with a one-day expiry.
    /// </summary>
    public class Jwk {
        private JObject jwk;
        private long expiry;

        public Jwk (JObject jwk) {
            this.jwk = jwk;
            // CACHE_TTL_DEFAULT is 86400 seconds, so the expiry is creation time plus one day.
            this.expiry = DateTimeOffset.Now.ToUnixTimeSeconds() + Constants.CACHE_TTL_DEFAULT;
        }
        public long getExpiry() 
        {
            return this.expiry;
        }
	    public JObject getJwk () 
        {
            return jwk;
        }
    }
}
