/*
 * Wraps an id token and reads user fields from the claims held in jObject.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient
{
    /// <summary>
    /// Class representing the oauth idToken 
    /// </summary>
    public class IdToken : OAuthToken
    {
        public IdToken(String token) : base(token)
        {
            this.type = OAuthToken.TokenType.ID_TOKEN;
        }

        public String GetUserName()
        {
            // GetValue returns null for an absent claim, so this getter and the others then throw
            // NullReferenceException.
            return this.jObject.GetValue("sub").ToString();
        }

        public String GetDisplayName()
        {
            return this.jObject.GetValue("user_displayname").ToString();
        }

        public String GetUserId()
        {
            return this.jObject.GetValue("user_id").ToString();
        }
        public String GetIdentityDomain()
        {
            return this.jObject.GetValue("user_tenantname").ToString();
        }
    }
}
