using System;
using System.Collections.Generic;

namespace IDCSClient
{
    /// <summary>
    /// Gets the configured client's own access token, the one the asserter endpoint is called
    /// with.
    /// </summary>
    public class AccessTokenManager
    {
        private Dictionary<string, string> options;

        public AccessTokenManager(Dictionary<string, string> options)
        {
            this.options = options;
        }

        /// <summary>
        /// A client-credentials access token with the scope Constants.MY_SCOPES.
        /// </summary>
        public String getAccessToken()
        {
            return new AuthenticationManager(options).clientCredentials(Constants.MY_SCOPES).getAccessToken();
        }
    }
}
