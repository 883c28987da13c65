/*
 * Verifies OAuth id and access tokens, obtains tokens from the token endpoint through several
 * grant flows, and builds authorization URLs, logout URLs and signed assertions. Verification
 * hashes the token and looks the hash up in the cache. On a miss it calls TokenVerifier, checks
 * issuer and audience according to the validation level, and caches the payload for 120 seconds,
 * and IDCSUserAssert then asserts claims on every call. Each grant flow reads the token URL from
 * MetadataManager, form-encodes a body, POSTs it, and wraps the parsed JSON reply in
 * AuthenticationResult.
 */
using IDCSClient;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using static IDCSClient.OAuthToken;
using System.Runtime.Caching;
using Jose;
using System.Security.Cryptography;

namespace IDCSClient
{

    //Manager class handling all authentication calls
    public class AuthenticationManager
    {
        /// <summary>
        /// Maps upper-case algorithm names to jose-jwt algorithms for generateAssertion; being
        /// static, it is built by the first constructor call and shared by every instance.
        /// </summary>
        private static Dictionary<string, JwsAlgorithm> signature = null;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The validated options; the methods read ClientId, ClientSecret, TokenValidationLevel,
        /// TokenIssuer and the group and app-role claim keys from here.
        /// </summary>
        private Dictionary<string, string> options;
        private IDCSUserAssert userAssert;
        private TokenVerifier tokenVerifier;
        /// <summary>
        /// tokenCache, asserterCache and fqsCache are all set to MemoryCache.Default, so they are
        /// one process-wide store and their keys share a single key space.
        /// </summary>
        private readonly ObjectCache tokenCache;
        private readonly ObjectCache asserterCache;
        private readonly ObjectCache fqsCache;


        /// <summary>
        /// 	This is the main interface to access IDCSClient library functionalities 
	    ///     to verify idTokens , accessTokens and also to fetch Tokens using all the possible grant flows.
        /// </summary>
        /// <param name="options">Dictionary of options containing , ClientId, ClientSecret and metadataJsonUrl, CacheLocation and TokenValidationLevel(FULL/NORMAL/NONE) default is FULL </param>
        public AuthenticationManager(Dictionary<string, string> options)
        {
            // The field keeps the result of validateOptions, while IDCSUserAssert and
            // TokenVerifier below are given the constructor argument itself.
            this.options = Utils.validateOptions(options);
            tokenCache = MemoryCache.Default;
            asserterCache = MemoryCache.Default;
            fqsCache = MemoryCache.Default;
            userAssert = new IDCSUserAssert(options, asserterCache);
            tokenVerifier = new TokenVerifier(options, fqsCache);
            // The null check means the table is built once and later constructors reuse it.
            if (signature == null)
            {
                // Filled before it is shared, so no thread sees it half-filled.
                Dictionary<string, JwsAlgorithm> algorithms = new Dictionary<string, JwsAlgorithm>();
                algorithms["RS256"] = JwsAlgorithm.RS256;
                algorithms["RS384"] = JwsAlgorithm.RS384;
                algorithms["RS512"] = JwsAlgorithm.RS512;
                algorithms["ES256"] = JwsAlgorithm.ES256;
                algorithms["ES384"] = JwsAlgorithm.ES384;
                algorithms["ES512"] = JwsAlgorithm.ES512;
                signature = algorithms;
            }
        }

        /// <summary>
        /// Method that handles the verification of a jwtToken.
        /// </summary>
        /// <param name="token">the jwtToken </param>
        /// <returns>The payload of the token as JObject </returns>
        private JObject verifyToken(string token)
        {

            // Whitespace-only tokens count as empty.
            if (token == null || token.Trim().Equals(""))
            {
                throw new IdcsException("token is empty");
            }

            // check the memory cache to see if the same token is already verified or not.
            // if the token is already verified and not expired it will return the already verified and cached payload
            string tokenHash = Utils.ComputeSha256Hash(token);
            log.Debug("!!!!!!!!! " + tokenHash);
            // A hit returns a payload stored within the last 120 seconds and skips the verifier,
            // issuer and audience checks entirely.
            JObject payload = (JObject)tokenCache.Get(tokenHash);
            if (payload == null)
            {
                // Only cache misses reach the verifier; a null result throws here and is never
                // cached.
                payload = tokenVerifier.verifyJwtToken(token);
                if (payload == null)
                {
                    throw new IdcsException("Failed to verify Token");
                }

                // A missing option means FULL. The comparisons below are exact and case-sensitive,
                // so NONE or any other value, such as full in lower case, skips both issuer and
                // audience checks.
                string tokenValidationLevel = options.ContainsKey("TokenValidationLevel") ? options["TokenValidationLevel"] : "FULL";
                // Only tok_type AT marks an access token, and any other value is treated as an id
                // token by the audience check. A payload without tok_type throws
                // NullReferenceException here.
                bool isIdToken = !"AT".Equals(payload["tok_type"].ToString());

                if (tokenValidationLevel.Equals("FULL") || tokenValidationLevel.Equals("NORMAL"))
                {
                    //Validate Issuer

                    MetadataManager metaMgr = new MetadataManager(options, null);
                    // The issuer comes from the metadata's openid-configuration. Only when that
                    // key is absent is the TokenIssuer option used, and that option must then
                    // exist or the lookup throws KeyNotFoundException.
                    String issuer = metaMgr.getMetaData().getTokenIssuer();
                    if (issuer == null)
                    {
                        issuer = options["TokenIssuer"];
                    }

                    // The issuer is checked at both FULL and NORMAL.
                    if (!tokenVerifier.validateIssuer(payload, issuer))
                    {
                        throw new IdcsException("Failed to validate Issuer");
                    }

                    //Validate Audience
                    if (tokenValidationLevel.Equals("FULL") && !tokenVerifier.validateAudience(payload, isIdToken))
                    {
                        // The audience is checked only at FULL; NORMAL stops after the issuer
                        // check.
                        throw new IdcsException("Failed to validate Audience");
                    }
                }

                // The cache lifetime is fixed at 120 seconds from now and does not look at the
                // token's exp claim.
                int cacheExpiry = 120;
                CacheItemPolicy cip = new CacheItemPolicy();
                // An entry stored at time t is gone from t plus 120 seconds, after which the next
                // call verifies again.
                cip.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(cacheExpiry);
                // adding the payload to cache and avoid verification and hit IDCS for verification every time if the same token 
                // is used for 120 sec max duration.
                tokenCache.Set(tokenHash, payload, cip);

            }
            // Runs on every call, hit or miss; the cached entry is the payload as verified, before
            // this step.
            payload = userAssert.assertClaims(payload);
            return payload;
        }


        /// <summary>
        /// Method that handles the verification of a oauth id token.
        /// </summary>
        /// <param name="idToken">OAuth idToken </param>
        /// <returns>The IdToken</returns>
        public IdToken verifyIdToken(string idToken)
        {
            // Also checked here so that the error message names idToken.
            if (idToken == null || idToken.Trim().Equals(""))
            {
                throw new IdcsException("idToken is empty");
            }
            // The result may come from the cache; the token gets a copy, so later changes to the
            // token's JSON do not reach that object.
            JObject result = verifyToken(idToken);
            IdToken idTokenObj = new IdToken(idToken);
            idTokenObj.setJObject(new JObject(result));
            setGroupsAndAppRoles(idTokenObj, result);
            return idTokenObj;
        }
        /// <summary>
        /// Method that handles the verification of a oauth access token .
        /// </summary>
        /// <param name="accessToken">OAuth accessToken </param>
        /// <returns>The AccessToken</returns>
        public AccessToken verifyAccessToken(string accessToken)
        {

            if (accessToken == null || accessToken.Trim().Equals(""))
            {
                throw new IdcsException("accessToken is empty");
            }
            // Same path as verifyIdToken; only the wrapper type differs.
            JObject result = verifyToken(accessToken);
            AccessToken accessTokenObj = new AccessToken(accessToken);
            accessTokenObj.setJObject(new JObject(result));
            setGroupsAndAppRoles(accessTokenObj, result);
            return accessTokenObj;
        }

        /// <summary>
        /// Hands the payload's groups and app roles, the claims assertClaims looks at, to the token.
        /// </summary>
        private void setGroupsAndAppRoles(OAuthToken token, JObject payload)
        {
            // Claim names come from the options when set, otherwise from the Constants defaults.
            String groupsTokenClaim = options.ContainsKey(Constants.GROUP_TOKEN_CLAIM) ? options[Constants.GROUP_TOKEN_CLAIM] : Constants.TOKEN_CLAIM_GROUPS;
            String appRolesTokenClaim = options.ContainsKey(Constants.APP_ROLE_TOKEN_CLAIM) ? options[Constants.APP_ROLE_TOKEN_CLAIM] : Constants.TOKEN_CLAIM_APP_ROLES;
            // A missing claim becomes an empty array, so the token gets no groups. The foreach
            // casts each element to JObject, so an element that is not a JSON object throws
            // InvalidCastException.
            foreach (JObject group in payload[groupsTokenClaim] ?? new JArray())
            {
                // Appends to the token's own list, so calling this twice on one token adds each
                // entry twice.
                token.getGroups().Add(new Group(group));
            }
            foreach (JObject appRole in payload[appRolesTokenClaim] ?? new JArray())
            {
                token.getAppRoles().Add(new AppRole(appRole));
            }
        }
        /// <summary>
        /// Method to get the user to authorization code flow page .
        /// </summary>
        /// <param name="redirectUri">Redirect Uri after successful user grant</param>
        /// <param name="scope">Scope of the token requested</param>
        /// <param name="state">State </param>
        /// <param name="responseType">Response Type </param>
        /// <param name="nonce">Nonce String</param>
        /// <returns>Authorization Url String
        /// </returns>
        public String getAuthorizationCodeUrl(String redirectUri, String scope, String state, String responseType, String nonce = null)
        {
            // ClientId is the only option this URL needs; ClientSecret is not required.
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (redirectUri == null || redirectUri.Trim().Equals(""))
            {
                throw new IdcsException("redirect_uri is empty");
            }

            MetadataManager mmgr = new MetadataManager(options, null);
            // The authorization endpoint is read from metadata through a new MetadataManager on
            // each call.
            String url = mmgr.getMetaData().getAuthorizationUrl();
            log.Debug("Got Authorization End Point " + url);

            Dictionary<String, String> body = new Dictionary<string, string>();
            body["redirect_uri"] = redirectUri;
            // Only null falls back to code; an empty string is sent as is.
            if (responseType == null)
            {
                body["response_type"] = "code";
            }
            else
            {
                body["response_type"] = responseType;
            }
            body["client_id"] = options["ClientId"];
            // A blank scope or state is left out of the query.
            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            if (state != null && !state.Trim().Equals(""))
            {
                body["state"] = state;
            }
            // nonce is added only when scope contains openid as a substring. For example, scope
            // "openid profile" with nonce n1 adds nonce=n1, while scope "profile" drops it.
            if (nonce != null && scope != null && scope.Contains("openid"))
            {
                body["nonce"] = nonce;
            }
            // The query is joined with a plain question mark, so the endpoint from metadata is
            // expected to carry no query of its own.
            url = url + "?" + Utils.getQueryString(body);
            log.Debug("Returning Authorization code Url:" + url);
            return url;
        }

        /// <summary>
        /// Method that handles the authorization code oauth flow.
        /// </summary>
        /// <param name="code">code passed from IDCS Login page </param>
        /// <param name="nonce">nonce is optional</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult authorizationCode(String code, string nonce = null)
        {
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (!options.ContainsKey("ClientSecret"))
            {
                throw new IdcsException("ClientSecret is not provided in options");
            }
            // Whitespace-only codes are rejected; a valid code is sent unchanged.
            if (code == null || code.Trim().Equals(""))
            {
                throw new IdcsException("authorization code is empty");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            // The token endpoint is read from metadata on each call.
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for authorizationCode:" + url);


            Dictionary<String, String> body = new Dictionary<string, string>();
            body["grant_type"] = "authorization_code";
            body["code"] = code;

            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            // Client authentication is HTTP Basic: the Base64 of the UTF-8 text ClientId, colon,
            // ClientSecret. For example, ClientId app and secret s3 encode the string app:s3.
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(options["ClientId"] + ":" + options["ClientSecret"]));
            string value = string.Format("Basic {0}", authToken);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must equal the number of bytes written below, or HttpWebRequest fails
            // the request.
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", value);
            // The body is written and the stream closed before GetResponse, which sends the
            // completed request.
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;

            try
            {
                // GetResponse throws WebException for error status codes, so the catch recovers
                // the response in order to read its error body.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                // Without an HTTP response the failure is at the transport level, such as name
                // resolution, connection or timeout, and it is rethrown unchanged.
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            // The using block disposes the response whether or not the status check throws.
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                // The whole body is buffered and decoded as UTF-8 before any status check, so an
                // error body can go into the exception.
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                // Only 200 counts as success. Any other status, including other 2xx codes, throws
                // IdcsException carrying the status and the raw body.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            // Parse throws if the body is not a JSON object.
            JObject result = JObject.Parse(resBuffer);

            // The nonce is compared when an id_token is returned and either it carries a nonce
            // claim or the caller passed a nonce. A token without the caller's nonce fails.
            if (result["id_token"] != null)
            {
                // The nonce is read from the claims that getUnVerifiedToken returns; this method
                // runs no verifyIdToken on the id_token.
                JObject idTokenObj = this.tokenVerifier.getUnVerifiedToken(result["id_token"].ToString());

                if (idTokenObj["nonce"] != null || nonce != null)
                {

                    if (nonce == null)
                    {
                        throw new IdcsException("authorizationCode : Nonce should not be null");
                    }

                    // For example, nonce abc passes against a claim of abc; a claim of xyz or no
                    // claim throws.
                    if (!nonce.Equals(idTokenObj["nonce"]?.ToString()))
                    {
                        throw new IdcsException("authorizationCode : Nonce didn't match");
                    }
                }
            }
            log.Debug("Access Token fetched successfully from authorizationCode.");
            // The result holds the raw token response; tokens in it are verified only if the
            // caller passes them to verifyIdToken or verifyAccessToken.
            return new AuthenticationResult(result);

        }

        /// <summary>
        /// Method that handles the resource owner oauth flow.
        /// </summary>
        /// <param name="username">OAuth username</param>
        /// <param name="password">OAuth password</param>
        /// <param name="scope">OAuth scope</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult resourceOwner(String username, String password, String scope)
        {
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (!options.ContainsKey("ClientSecret"))
            {
                throw new IdcsException("ClientSecret is not provided in options");
            }
            if (username == null || username.Trim().Equals(""))
            {
                throw new IdcsException("username is empty");
            }
            // The password is trimmed only for this check; the original value is sent.
            if (password == null || password.Trim().Equals(""))
            {
                throw new IdcsException("password is empty");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for resourceOwner:" + url);


            Dictionary<String, String> body = new Dictionary<string, string>();
            // The password grant sends the user's credentials in the form body and the client's
            // credentials in the Basic header.
            body["grant_type"] = "password";
            body["username"] = username;
            body["password"] = password;

            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            log.Debug("Resource Owner reu");
            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(options["ClientId"] + ":" + options["ClientSecret"]));
            string value = string.Format("Basic {0}", authToken);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", value);
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;

            try
            {
                // Error handling matches authorizationCode: HTTP error bodies become
                // IdcsException, while transport errors are rethrown.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            // No id_token or nonce check is made for this grant.
            JObject result = JObject.Parse(resBuffer);

            log.Debug("Access Token fetched successfully from resourceOwner.");
            return new AuthenticationResult(result);

        }

        /// <summary>
        /// Method that handles the refreshToken oauth flow.
        /// </summary>
        /// <param name="refreshToken">OAuth refreshToken</param>
        /// <param name="scope">OAuth scope</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult refreshToken(String refreshToken, String scope)
        {
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (!options.ContainsKey("ClientSecret"))
            {
                throw new IdcsException("ClientSecret is not provided in options");
            }
            // Whitespace-only refresh tokens are rejected.
            if (refreshToken == null || refreshToken.Trim().Equals(""))
            {
                throw new IdcsException("refresh_token is empty");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for refreshToken:" + url);

            Dictionary<String, String> body = new Dictionary<string, string>();
            // The refresh_token grant; the reply is wrapped in the same AuthenticationResult form
            // as the other flows.
            body["grant_type"] = "refresh_token";
            body["refresh_token"] = refreshToken;

            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(options["ClientId"] + ":" + options["ClientSecret"]));
            string value = string.Format("Basic {0}", authToken);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", value);
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;

            try
            {
                // Same recovery of the error response as in the other flows.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            JObject result = JObject.Parse(resBuffer);

            log.Debug("Access Token fetched successfully from refreshToken.");
            return new AuthenticationResult(result);

        }

        /// <summary>
        /// Method that handles the clientAssertion oauth flow.
        /// </summary>
        /// <param name="userAssertion">OAuth userAssertion</param>
        /// <param name="clientAssertion">OAuth clientAssertion</param>
        /// <param name="scope">OAuth scope</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult clientAssertion(String userAssertion, String clientAssertion, String scope)
        {
            // Only ClientId is required, because the client proves itself with clientAssertion
            // rather than a secret.
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (userAssertion == null || userAssertion.Trim().Equals(""))
            {
                throw new IdcsException("user_assertion is empty");
            }
            if (clientAssertion == null || clientAssertion.Trim().Equals(""))
            {
                throw new IdcsException("client_assertion is empty");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for clientAssertion:" + url);

            Dictionary<String, String> body = new Dictionary<string, string>();
            // In this jwt-bearer grant, userAssertion is the grant and clientAssertion
            // authenticates the client. client_id goes in the body because no Basic header is
            // sent.
            body["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer";
            body["client_id"] = options["ClientId"];
            body["assertion"] = userAssertion;
            body["client_assertion"] = clientAssertion;
            body["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            // Unlike the other grant flows, no Authorization header is set on this request.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;

            try
            {
                // Same recovery of the error response as in the other flows.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            JObject result = JObject.Parse(resBuffer);

            log.Debug("Access Token fetched successfully from clientAssertion.");
            return new AuthenticationResult(result);

        }

        /// <summary>
        /// Method that handles the userAssertion oauth flow.
        /// </summary>
        /// <param name="userAssertion">OAuth userAssertion</param>
        /// <param name="scope">OAuth scope</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult userAssertion(String userAssertion, String scope)

        {
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (!options.ContainsKey("ClientSecret"))
            {
                throw new IdcsException("ClientSecret is not provided in options");
            }
            if (userAssertion == null || userAssertion.Trim().Equals(""))
            {
                throw new IdcsException("user_assertion is empty");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for userAssertion:" + url);


            Dictionary<String, String> body = new Dictionary<string, string>();
            // The same jwt-bearer grant as clientAssertion, but the client authenticates with the
            // Basic header instead of a client_assertion.
            body["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer";
            body["assertion"] = userAssertion;
            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(options["ClientId"] + ":" + options["ClientSecret"]));
            string value = string.Format("Basic {0}", authToken);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", value);
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;

            try
            {
                // Same recovery of the error response as in the other flows.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            JObject result = JObject.Parse(resBuffer);

            log.Debug("Access Token fetched successfully from userAssertion.");
            return new AuthenticationResult(result);

        }


        /// <summary>
        /// Method that handles the clientCredentials oauth flow.
        /// </summary>
        /// <param name="scope">OAuth scope</param>
        /// <returns>The AuthenticationResult class containing all the available Tokens.</returns>
        public AuthenticationResult clientCredentials(String scope)

        {
            if (!options.ContainsKey("ClientId"))
            {
                throw new IdcsException("ClientId is not provided in options");
            }
            if (!options.ContainsKey("ClientSecret"))
            {
                throw new IdcsException("ClientSecret is not provided in options");
            }
            MetadataManager mmgr = new MetadataManager(options, null);
            String url = mmgr.getMetaData().getTokenUrl();
            log.Debug("Got Token Url for clientCredentials:" + url);


            Dictionary<String, String> body = new Dictionary<string, string>();
            // Only grant_type and an optional scope are sent; the Basic header alone identifies
            // the client, and no user is involved.
            body["grant_type"] = "client_credentials";
            if (scope != null && !scope.Trim().Equals(""))
            {
                body["scope"] = scope;
            }
            byte[] data = Encoding.UTF8.GetBytes(Utils.getQueryString(body));
            string authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(options["ClientId"] + ":" + options["ClientSecret"]));
            string value = string.Format("Basic {0}", authToken);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            req.Headers.Add("Authorization", value);
            Stream requestStream = req.GetRequestStream();

            requestStream.Write(data, 0, data.Length);
            requestStream.Close();
            HttpWebResponse response;
            try
            {
                // Same recovery of the error response as in the other flows.
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
                log.Error("Filed to fetch Token, Status:" + response.StatusCode + ", Message:" + e.Message);
            }
            String resBuffer;
            using (response)
            {
                Stream responseStream = response.GetResponseStream();
                MemoryStream stream_buffer = new MemoryStream();
                responseStream.CopyTo(stream_buffer);
                resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());

                // Only 200 counts as success, as in the other flows.
                if (response.StatusCode !=HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
            }

            JObject result = JObject.Parse(resBuffer);

            log.Debug("Access Token fetched successfully from clientCredentials.");
            return new AuthenticationResult(result);

        }

        /// <summary>
        /// Generates a assertion
        /// </summary>
        /// <param name="privateKey">Private key used for signing</param>
        /// <param name="headers">Headers of the assertion, kid or x5t</param>
        /// <param name="claims">Claims of the assertion, sub, exp, aud, iss, iat</param>
        /// <param name="alg">Algorithm used for signing</param>
        /// <returns>The generated assertion
        /// </returns>
        public String generateAssertion(String privateKey, Dictionary<String, Object> headers, Dictionary<String, Object> claims, String alg)
        {
            // All five claims must be present as keys; their values are not checked, so value
            // types such as a numeric exp are up to the caller.
            if(!claims.ContainsKey("sub"))
            {
                throw new IdcsException("Subject Claim is missing");
            }
            if(!claims.ContainsKey("exp"))
            {
                throw new IdcsException("Expiry Claim is missing");
            }
            if(!claims.ContainsKey("aud"))
            {
                throw new IdcsException("Audience Claim is missing");
            }
            if(!claims.ContainsKey("iss"))
            {
                throw new IdcsException("Issuer Claim is missing");
            }
            if(!claims.ContainsKey("iat"))
            {
                throw new IdcsException("Issue at Claim is missing");
            }
            // At least one of kid or x5t must be present to identify the signing key.
            if(!headers.ContainsKey("kid") && !headers.ContainsKey("x5t"))
            {
                throw new IdcsException("No kid or x5t present in header");
            }

            // typ is always set to JWT, overwriting any value the caller gave. This writes into
            // the caller's own headers dictionary.
            headers["typ"] = "JWT";

            JwsAlgorithm signAlg = JwsAlgorithm.RS256;
            // The lookup upper-cases alg, so rs384 selects RS384; a null alg or a name not in the
            // table, such as HS256, falls back to RS256 instead of failing.
            if (alg != null && signature.ContainsKey(alg.ToUpper()))
            {
                signAlg = signature[alg.ToUpper()];
            }

            // The ES algorithms sign with an EC key. The others decode the key into an RSA provider.
            if (signAlg == JwsAlgorithm.ES256 || signAlg == JwsAlgorithm.ES384 || signAlg == JwsAlgorithm.ES512)
            {
                // privateKey must be PEM text that ImportFromPem accepts as an EC key.
                ECDsa ecKey = ECDsa.Create();
                ecKey.ImportFromPem(privateKey);
                return JWT.Encode(claims, ecKey, signAlg, headers);
            }

            OpenSSL.PrivateKeyDecoder.OpenSSLPrivateKeyDecoder openSSLPrivateKeyDecoder = new OpenSSL.PrivateKeyDecoder.OpenSSLPrivateKeyDecoder();
            // For the RS algorithms, the PEM string is decoded into an RSACryptoServiceProvider
            // that JWT.Encode signs with.
            RSACryptoServiceProvider rsaKey = openSSLPrivateKeyDecoder.Decode(privateKey, null);
            

            // JWT.Encode serializes claims as the payload and adds the given headers to the JOSE
            // header.
            return JWT.Encode(claims, rsaKey, signAlg, headers);
        }

        /// <summary>
        /// Generates logout url
        /// </summary>
        /// <param name="postLogoutRedirectUri">post logout  redirect Uri</param>
        /// <param name="idTokenHint">idToken of the user for which the logout will be performed</param>
        /// <param name="state">state</param>
        /// <returns>The Logout Url
        /// </returns>
        public String getLogoutUrl(String postLogoutRedirectUri, String idTokenHint, String state)
        {
            // idTokenHint is required; the redirect URI and state are optional.
            if (Utils.isEmpty(idTokenHint))
            {
                throw new IdcsException("idTokenHint is Empty");
            }

            string tokenHash = Utils.ComputeSha256Hash(idTokenHint);

            // Removes the cached payload stored under the same SHA-256 key that verifyToken uses,
            // so this token is verified again if it is presented later.
            tokenCache.Remove(tokenHash);

            Dictionary<String, String> body = new Dictionary<string, string>();
            if (!Utils.isEmpty(postLogoutRedirectUri))
            {
                body["post_logout_redirect_uri"] = postLogoutRedirectUri;
            }
            if (!Utils.isEmpty(state))
            {
                body["state"] = state;
            }

            // The full id token is placed in the query.
            body["id_token_hint"] = idTokenHint;
            MetadataManager mgr = new MetadataManager(options,null);

            // Read straight from the raw metadata; if openid-configuration or end_session_endpoint
            // is missing, the indexer yields null and the chain throws NullReferenceException.
            String endSessionEndpoint = mgr.getMetaData().getMetadata()["openid-configuration"]["end_session_endpoint"].ToString();

            endSessionEndpoint = endSessionEndpoint + "?" + Utils.getQueryString(body);

            log.Debug("Returning Logout Url:" + endSessionEndpoint);

            return endSessionEndpoint;

        }

    }


}
