/*
 * Wraps one entry from a token's groups claim. The getters read display and value and throw
 * NullReferenceException when the key is absent.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient
{
    public class Group {
        private JObject group;
        public Group (JObject group) 
        { 
            this.group = group;
        }
        public String getDisplayName () 
        { 
            return group["display"].ToString();
        }
	    public String getGroupId () 
        {
            return group["value"].ToString();
        }
	    public JObject getGroup () 
        { 
            // Returns the stored object itself.
            return group;
        }
    }
}
