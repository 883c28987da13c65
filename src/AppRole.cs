/*
 * Holds one app-role entry from a token's app-roles claim and reads its fields by key. Each getter
 * indexes the stored object and calls ToString, so a missing key throws NullReferenceException.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient
{
    public class AppRole {
        private JObject appRole;
        public AppRole (JObject appRole) 
        { 
            this.appRole = appRole;
        }
	    public String getId () 
        { 
            return appRole["value"].ToString();
        }
	    public String getName () 
        { 
            return appRole["display"].ToString();
        }
	    public String getLocation () 
        {
            return appRole["$ref"].ToString();
        }
	    public String getAppId () 
        { 
            return appRole["appId"].ToString();
        }
	    public String getAppName () 
        { 
            return appRole["appName"].ToString();
        }
	    public JObject getAppRole () 
        { 
            // Returns the stored object itself, not a copy.
            return appRole;
        }
    }
}
