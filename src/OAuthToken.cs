/*
 * Holds a raw token string and its parsed JSON payload, and reads claims such as audience, issuer,
 * scope, tenant and subject from that payload. The payload is set with setJObject or built lazily
 * by getJObject. The claim getters read the field directly, so one of those two must be called
 * first.
 */
using System;
using System.Collections.Generic;

namespace IDCSClient
{
    public class OAuthToken
    {
        protected String token;
        protected JObject jObject;
        /// <summary>
        /// Stays at the enum's first value, ACCESS_TOKEN, unless a subclass assigns it, as
        /// RefreshToken does.
        /// </summary>
        protected TokenType type;

        public enum TokenType {
            ACCESS_TOKEN, ID_TOKEN, REFRESH_TOKEN
        }

        private List<Group> groups = new List<Group>();
        private List<AppRole> appRoles = new List<AppRole>();   

        public OAuthToken(String token)
        {
            this.token = token;
        }

        public TokenType getType()
        {
            return type;
        }
        
        /// <summary>
        /// Accepts aud as an array or a single string. Iterating a string value yields no children,
        /// so found stays false and the string itself is added. For example, aud "x" gives [x], and
        /// ["x","y"] gives [x, y].
        /// </summary>
        public List<String> getAudience()
        {
            List<string> aulist = new List<string>();
            bool found = false;
            foreach (var item in jObject.GetValue(Constants.TOKEN_CLAIM_AUDIENCE))
            {
                aulist.Add(item.ToString());
                found = true;
            }

            // audience could be string
            if (!found)
            {
                aulist.Add((jObject.GetValue(Constants.TOKEN_CLAIM_AUDIENCE)).ToString());
                
            }

            return aulist;

        }

        public String getIssuer()
        {
            return (jObject.GetValue(Constants.TOKEN_CLAIM_ISSUER)).ToString();
        }

        public String getScope()
        {
            return (jObject.GetValue(Constants.TOKEN_CLAIM_SCOPE)).ToString();
        }

        public String getTenant()
        {
            return (jObject.GetValue(Constants.TOKEN_CLAIM_TENANT)).ToString();
        }

        public String getSubject()
        {
            return (jObject.GetValue(Constants.TOKEN_CLAIM_SUBJECT)).ToString();
        }

        public List<Group> getGroups()
        {
            return groups;
        }

        public List<AppRole> getAppRoles()
        {
            return appRoles;
        }

        public String getToken()
        {
            return token;
        }

        public JObject getJObject()
        {
            if (jObject == null)
            {
                // Parses the token string itself as JSON text and keeps the result for later
                // calls.
                jObject = new JObject(Newtonsoft.Json.Linq.JObject.Parse(token));
            }
            return jObject;
        }

        public void setJObject(JObject jObject)
        {
            this.jObject = jObject;
        }
    }
}
