/*
 * Wraps an access token string and reads role lists from the JSON held in the inherited jObject.
 * Both readers turn a claim array into a list of strings and return an empty list when the claim
 * is absent.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IDCSClient
{
    public class AccessToken : OAuthToken
    {
        public AccessToken(String accessToken) : base(accessToken)
        {
            this.type = OAuthToken.TokenType.ACCESS_TOKEN;
        }

        public List<String> getClientAppRoles()
        {
            List<String> roles = new List<string>();
            if (jObject.GetValue("clientAppRoles") != null)
            {
                var appRolesList = jObject.GetValue("clientAppRoles");
                foreach (var appRole in appRolesList)
                {
                    // ToString yields the plain value for a string element and JSON text for an
                    // object element.
                    roles.Add(appRole.ToString());
                }
            }

            return roles;
        }

        public List<String> getUserAppRoles()
        {
            List<String> roles = new List<string>();
            if (jObject.GetValue("userAppRoles") != null)
            {
                var appRolesList = jObject.GetValue("userAppRoles");
                foreach (var appRole in appRolesList)
                {
                    // Same conversion as getClientAppRoles, applied to the userAppRoles claim.
                    roles.Add(appRole.ToString());
                }
            }

            return roles;

        }

    }
}
