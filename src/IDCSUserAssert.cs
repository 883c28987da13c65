/*
 * Completes a decoded token payload with a user's or client's groups and app roles. assertClaims
 * reads which subject and tenant the token is for and returns at once when the payload already
 * carries groups or app roles. Otherwise it looks in the caller's cache under tenant:subject. On a
 * miss it gets the asserter endpoint from MetadataManager and an access token from
 * AccessTokenManager, posts a JSON lookup request, caches the parsed reply and merges it into the
 * payload. The payload passed in is changed in place and also returned.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Caching;
using System.Text;

namespace IDCSClient
{
    public class IDCSUserAssert
    {
        /// <summary>
        /// Settings read on each call; this class never changes them.
        /// </summary>
        private Dictionary<string, string> options;
        /// <summary>
        /// The cache is supplied by the caller, so it may be shared across instances. Its entries
        /// are keyed tenant:subject.
        /// </summary>
        private ObjectCache asserterCache;
	    private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public IDCSUserAssert(Dictionary<string, string> options, ObjectCache cacheObject )
        {
            this.options = options;
            this.asserterCache = cacheObject;
        }

        public Newtonsoft.Json.Linq.JObject assertClaims (Newtonsoft.Json.Linq.JObject jwt)
        {

            string clientOrUser;
            string clientTenant;
            // Each claim name can be overridden through options, else the standard name is used.
            // For example, with no UserIDTokenClaim option the user id is read from user_id.
            String userIdTokenClaim = options.ContainsKey(Constants.USER_ID_TOK_CLAIM) ? options[Constants.USER_ID_TOK_CLAIM] : Constants.TOKEN_CLAIM_USER_ID;
            String userTenantTokenClaim = options.ContainsKey(Constants.USER_TENANT_TOKEN_CLAIM) ? options[Constants.USER_TENANT_TOKEN_CLAIM] : Constants.TOKEN_CLAIM_USER_TENANT;
            String clientIdTokenClaim = options.ContainsKey(Constants.CLIENT_ID_TOK_CLAIM) ? options[Constants.CLIENT_ID_TOK_CLAIM] : Constants.TOKEN_CLAIM_CLIENT_ID;
            String clientTenantTokenClaim = options.ContainsKey(Constants.CLIENT_TENANT_TOK_CLAIM) ? options[Constants.CLIENT_TENANT_TOK_CLAIM] : Constants.TOKEN_CLAIM_CLIENT_TENANT;
            String subType= null;
            
            // An access token (tok_type AT) with no user id claim counts as a client token, so the
            // client id and client tenant are used instead; every other token must carry the user
            // claims. tok_type has to be present, since ToString is called on it directly.
            if("AT".Equals(jwt[Constants.TOKEN_CLAIM_TOKEN_TYPE].ToString()) && ( ( jwt[userIdTokenClaim]) == null))
            {
                // this AT is from client_credentials grant
                clientOrUser = jwt[clientIdTokenClaim].ToString();
                clientTenant = jwt[clientTenantTokenClaim].ToString();
            
            }
            else
            {
                clientOrUser = jwt[userIdTokenClaim].ToString();
        	    clientTenant = jwt[userTenantTokenClaim].ToString();
    		
            }

    	    // sub_type is optional, and only the value client changes the request below.
    	    if ( (  jwt[Constants.TOKEN_CLAIM_SUB_TYPE]) != null)
    	    {
        		subType = jwt[Constants.TOKEN_CLAIM_SUB_TYPE].ToString();
    	    }
                
            
    	    // Unless OnlyUserTokenClaimsEnabled is true, a token that already has a groups or app
    	    // roles claim is returned as it is, with no cache lookup or network call. When the
    	    // option is true, the method always goes on to the cache or the asserter.
    	    if (!options.ContainsKey(Constants.ONLY_USER_TOK_CLAIM_ENABLED) || bool.Parse(options[Constants.ONLY_USER_TOK_CLAIM_ENABLED] ) == false)
    	    {  
    		// fetch claims as required
    		    String groupsTokenClaim = options.ContainsKey(Constants.GROUP_TOKEN_CLAIM) ? options[Constants.GROUP_TOKEN_CLAIM] : Constants.TOKEN_CLAIM_GROUPS;
                String appRolesTokenClaim = options.ContainsKey(Constants.APP_ROLE_TOKEN_CLAIM) ? options[Constants.APP_ROLE_TOKEN_CLAIM] : Constants.TOKEN_CLAIM_APP_ROLES;
                if (( jwt[groupsTokenClaim] ) != null || (jwt[appRolesTokenClaim] ) != null)
                {
                    // all claims present
                    return jwt;
                }
            }

            // For example, tenant acme and subject 42 give acme:42, so the same subject in two
            // tenants gets two entries.
            String cacheKey = clientTenant + ":" + clientOrUser;
            Newtonsoft.Json.Linq.JObject cachedAssertion = (Newtonsoft.Json.Linq.JObject)asserterCache.Get(cacheKey);
            //Check if already present
            if (cachedAssertion != null)
            {
                // With Json.NET's default merge settings, arrays found in both objects are
                // concatenated, and other values from the cached reply replace those in jwt.
                jwt.Merge(cachedAssertion);
                return jwt;
            }

            MetadataManager metadataManager = new MetadataManager(options, clientTenant);

            var applicationMetaData = metadataManager.getMetaData();
            String assertUrl = applicationMetaData.getAsserterUrl();
            AccessTokenManager atManager = new AccessTokenManager(options);
            String accessToken = atManager.getAccessToken();
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            
            //AppName
	        if (options.ContainsKey(Constants.APP_NAME)) {
		        body.Add(Constants.IDCS_APPNAME_FILTER_ATTRIB, options[Constants.APP_NAME]);
	        }

            // Ids ending in _APPID, and subjects of type client, get no mappingAttribute. Only
            // users are looked up by the attribute named in UserIDResourceAttribute, which
            // defaults to id.
            if (!clientOrUser.EndsWith("_APPID")) {
		    // add only when it is a user, for clients
		    if (subType == null || !subType.Equals("client")) {
			    body.Add(Constants.IDCS_MAPPING_ATTRIBUTE,
					    options.ContainsKey(Constants.USER_ID_RES_ATTR) ?
								    options[Constants.USER_ID_RES_ATTR] :
								    Constants.MAPPING_ATTR_ID);
		    }
	    }
	    body.Add(Constants.IDCS_MAPPING_ATTRIBUTE_VALUE, clientOrUser);

	    JArray schemaArr = new JArray();
	    // The schema constant is quoted JSON, so Parse yields a string token and schemas becomes a
	    // one-element string array.
	    schemaArr.Add(JToken.Parse(Constants.IDCS_ASSERTER_SCHEMA));
	    body.Add(Constants.IDCS_SCHEMAS, schemaArr);
	    body.Add(Constants.IDCS_INCLUDE_MEMBERSHIPS, true);
        if (subType != null && subType.Equals("client"))
        {
            //add subType of client to fetch all the appRoles at client (this was required since this flow is affected by UPST, we try to fetch only user AT)
            body.Add("subjectType", subType);
        }

        // ContentLength is set from this byte count, which differs from the string length when the
        // text is not ASCII.
        byte[] requestBytes = Encoding.UTF8.GetBytes(body.ToString());

	    String authHeader = String.Format(Constants.AUTH_BEARER, accessToken);
	    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(assertUrl);
        httpWebRequest.Method = Constants.METHOD_POST;
        
        httpWebRequest.ContentType = Constants.APPLICATION_JSON;
        httpWebRequest.ContentLength = requestBytes.Length;
        httpWebRequest.Headers.Add(Constants.HEADER_AUTHORIZATION, authHeader);
	    using(Stream outputStream = httpWebRequest.GetRequestStream()){
		    outputStream.Write(requestBytes,0,requestBytes.Length);
		    outputStream.Close();
	    }
        
        HttpWebResponse httpWebResponse;
    	// An error status raises WebException; its response is kept so the body can be read and
    	// reported below. Only a failure with no response at all, such as a connection error, is
    	// rethrown as is.
    	try
    	{
    		
    		httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
    	}
    	catch (WebException e)
    	{
    		httpWebResponse =  e.Response as HttpWebResponse;
            if (httpWebResponse == null)
            {
                throw;
            }
            log.Error("Filed to fetch Claims, Status:" + httpWebResponse.StatusCode + ", Message:" +  e.Message);
    	}

        string response;
        using (httpWebResponse)
        {
            Stream responseStream = httpWebResponse.GetResponseStream();
            MemoryStream memoryStream = new MemoryStream();
            responseStream.CopyTo(memoryStream);

            // THIS IS THE RESPONSE BODY AS STRING:
            response = Encoding.UTF8.GetString(memoryStream.ToArray());
            // Only 200 and 201 count as success. Any other status throws IdcsException with the
            // status code and response body, and nothing is cached.
            if ((httpWebResponse.StatusCode != HttpStatusCode.OK) && (httpWebResponse.StatusCode != HttpStatusCode.Created))
            {
                throw new IdcsException((int)httpWebResponse.StatusCode, response);
            }
        }
        Newtonsoft.Json.Linq.JObject assertJson = Newtonsoft.Json.Linq.JObject.Parse(response);
	
        // Replies are cached for 86 seconds from now, independent of the cache TTL options.
        int cacheTimeToLive = 86;
        var policy = new CacheItemPolicy();
        policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(cacheTimeToLive);
        asserterCache.Set(cacheKey, assertJson, policy);

	    jwt.Merge(assertJson);
        return jwt;
        }

    }
}
