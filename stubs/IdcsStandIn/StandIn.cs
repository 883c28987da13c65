// Stand-in for the identity server (a sign-in service) that the IDCSClient library talks to. It is
// not that server: it serves, on 127.0.0.1 only, just the endpoints the library calls, from the
// clients, users, groups and app roles in standin.json, and signs its tokens with an RSA key it
// makes on start.
using Jose;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IdcsStandIn
{
    /// <summary>
    /// Loads the data file, the clients' public keys and a fresh signing key with its certificate,
    /// then, once start has run, hands each request to serve on its own task, which routes by path
    /// and method to the endpoint handlers; these read the shared data through find. start must run
    /// before any token is made, as it sets baseUrl, which becomes every token's iss. Codes,
    /// refresh tokens, the signing key and kid live only in memory, so after a restart tokens from
    /// the earlier run no longer verify.
    /// </summary>
    public class StandIn
    {
        private const String AUTHORIZE_PATH = "/oauth2/v1/authorize";
        private const String TOKEN_PATH = "/oauth2/v1/token";
        private const String JWKS_PATH = "/admin/v1/SigningCert/jwk";
        private const String ASSERTER_PATH = "/admin/v1/Asserter";
        private const String LOGOUT_PATH = "/oauth2/v1/userlogout";
        private const String GRANT_ASSERTION = "urn:ietf:params:oauth:grant-type:jwt-bearer";
        private const int TOKEN_LIFETIME = 3600;

        private readonly JObject data;
        private readonly Dictionary<String, RSA> clientKeys = new Dictionary<String, RSA>();
        private readonly RSA signingKey = RSA.Create(2048);
        private readonly String certificate;
        private readonly String kid = Guid.NewGuid().ToString("N");
        private readonly ConcurrentDictionary<String, JObject> codes = new ConcurrentDictionary<String, JObject>();
        private readonly ConcurrentDictionary<String, JObject> refreshTokens = new ConcurrentDictionary<String, JObject>();
        private HttpListener listener;
        private String baseUrl;

        /// <summary>
        /// Reads the data file, and each client's key file beside it, of which it keeps only the
        /// public half.
        /// </summary>
        public StandIn(String dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JToken client in data["clients"])
            {
                if (client["keyFile"] != null)
                {
                    RSA pair = RSA.Create();
                    pair.ImportFromPem(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), client["keyFile"].ToString())));
                    RSA publicHalf = RSA.Create();
                    publicHalf.ImportSubjectPublicKeyInfo(pair.ExportSubjectPublicKeyInfo(), out _);
                    clientKeys[client["id"].ToString()] = publicHalf;
                }
            }
            CertificateRequest request = new CertificateRequest("CN=IDCS stand-in signing key", signingKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
            {
                certificate = Convert.ToBase64String(cert.RawData);
            }
        }

        public String getBaseUrl()
        {
            return baseUrl;
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port of the given URL, whatever its host.
        /// </summary>
        public void start(String url)
        {
            baseUrl = "http://127.0.0.1:" + new Uri(url).Port;
            listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => serve(context));
                }
            });
        }

        public void stop()
        {
            listener.Close();
        }

        private void serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            String path = request.Url.AbsolutePath;
            String body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            try
            {
                if (path == "/.well-known/idcs-configuration" && request.HttpMethod == "GET")
                {
                    sendJson(context, 200, getDiscovery());
                }
                else if (path == AUTHORIZE_PATH)
                {
                    authorize(context, body);
                }
                else if (path == TOKEN_PATH && request.HttpMethod == "POST")
                {
                    token(context, HttpUtility.ParseQueryString(body));
                }
                else if (path == JWKS_PATH && request.HttpMethod == "GET")
                {
                    sendJson(context, 200, getJwks());
                }
                else if (path == ASSERTER_PATH && request.HttpMethod == "POST")
                {
                    assert(context, body);
                }
                else
                {
                    sendError(context, 404, "not_found", "No such endpoint: " + path);
                }
            }
            catch (Exception e)
            {
                sendError(context, 500, "server_error", e.Message);
            }
        }

        private JObject getDiscovery()
        {
            return new JObject(
                new JProperty("openid-configuration", new JObject(
                    new JProperty("issuer", baseUrl),
                    new JProperty("authorization_endpoint", baseUrl + AUTHORIZE_PATH),
                    new JProperty("token_endpoint", baseUrl + TOKEN_PATH),
                    new JProperty("jwks_uri", baseUrl + JWKS_PATH),
                    new JProperty("end_session_endpoint", baseUrl + LOGOUT_PATH))),
                new JProperty("access-configuration", new JObject(
                    new JProperty("asserter_endpoint", baseUrl + ASSERTER_PATH))));
        }

        private JObject getJwks()
        {
            RSAParameters key = signingKey.ExportParameters(false);
            return new JObject(new JProperty("keys", new JArray(new JObject(
                new JProperty("kty", "RSA"),
                new JProperty("kid", kid),
                new JProperty("alg", "RS256"),
                new JProperty("use", "sig"),
                new JProperty("n", Base64Url.Encode(key.Modulus)),
                new JProperty("e", Base64Url.Encode(key.Exponent)),
                new JProperty("x5c", new JArray(certificate))))));
        }

        /// <summary>
        /// GET shows the login form, which posts back with the same query. POST checks the user and
        /// redirects to redirect_uri with a one-time code and the state.
        /// </summary>
        private void authorize(HttpListenerContext context, String body)
        {
            NameValueCollection query = context.Request.QueryString;
            JToken client = find("clients", "id", query["client_id"]);
            if (client == null || String.IsNullOrEmpty(query["redirect_uri"]) || query["response_type"] != "code")
            {
                send(context, 400, "text/html", "<html><body><p>Unknown client, no redirect_uri, or a response_type other than code.</p></body></html>");
                return;
            }
            if (context.Request.HttpMethod != "POST")
            {
                String action = WebUtility.HtmlEncode(AUTHORIZE_PATH + context.Request.Url.Query);
                send(context, 200, "text/html", "<html><body><h1>Sign in</h1><form method=\"post\" action=\"" + action + "\">"
                    + "<label>User name <input name=\"username\"></label> <label>Password <input name=\"password\" type=\"password\"></label>"
                    + " <button type=\"submit\">Sign in</button></form></body></html>");
                return;
            }
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            JToken user = signIn(form["username"], form["password"]);
            if (user == null)
            {
                send(context, 401, "text/html", "<html><body><p>Wrong user name or password.</p></body></html>");
                return;
            }
            // The code has no lifetime and goes away only when redeemed, unlike an OAuth 2.0
            // server, which makes authorization codes short-lived.
            String code = newSecret();
            codes[code] = new JObject(new JProperty("client", client["id"]), new JProperty("user", user["userName"]),
                new JProperty("scope", query["scope"] ?? ""), new JProperty("nonce", query["nonce"]));
            String location = query["redirect_uri"] + (query["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + WebUtility.UrlEncode(code);
            if (query["state"] != null)
            {
                location += "&state=" + WebUtility.UrlEncode(query["state"]);
            }
            context.Response.RedirectLocation = location;
            send(context, 302, "text/plain", "");
        }

        private void token(HttpListenerContext context, NameValueCollection form)
        {
            JToken client = authenticateClient(context.Request.Headers["Authorization"], form);
            if (client == null)
            {
                sendError(context, 401, "invalid_client", "Client authentication failed");
                return;
            }
            String clientId = client["id"].ToString();
            String scope = form["scope"] ?? "";
            JToken user = null;
            String nonce = null;
            String grant = form["grant_type"];
            if (grant == "authorization_code")
            {
                JObject code;
                // redirect_uri is not compared with the one the code was issued for, unlike an
                // OAuth 2.0 server, which requires them to match when the authorize request
                // carried one.
                if (form["code"] == null || !codes.TryRemove(form["code"], out code) || code["client"].ToString() != clientId)
                {
                    sendError(context, 400, "invalid_grant", "Unknown or used authorization code");
                    return;
                }
                user = find("users", "userName", code["user"].ToString());
                scope = code["scope"].ToString();
                nonce = code["nonce"]?.Type == JTokenType.String ? code["nonce"].ToString() : null;
            }
            else if (grant == "password")
            {
                user = signIn(form["username"], form["password"]);
                if (user == null)
                {
                    sendError(context, 400, "invalid_grant", "Wrong user name or password");
                    return;
                }
            }
            else if (grant == "refresh_token")
            {
                JObject refresh;
                // A refresh token is only read, never removed and never expires, so it can be
                // redeemed again and again; each user grant stores one more.
                if (form["refresh_token"] == null || !refreshTokens.TryGetValue(form["refresh_token"], out refresh) || refresh["client"].ToString() != clientId)
                {
                    sendError(context, 400, "invalid_grant", "Unknown refresh token");
                    return;
                }
                user = find("users", "userName", refresh["user"].ToString());
                scope = refresh["scope"].ToString();
            }
            else if (grant == GRANT_ASSERTION)
            {
                JObject assertion = checkAssertion(form["assertion"], clientId);
                user = assertion == null ? null : find("users", "userName", assertion["sub"]?.ToString());
                if (user == null)
                {
                    sendError(context, 400, "invalid_grant", "The user assertion is not valid");
                    return;
                }
            }
            else if (grant != "client_credentials")
            {
                sendError(context, 400, "unsupported_grant_type", "Unsupported grant_type: " + grant);
                return;
            }

            JObject result = new JObject(
                new JProperty("access_token", issue(client, user, scope, "AT", data["audience"].ToString(), null)),
                new JProperty("token_type", "Bearer"),
                new JProperty("expires_in", TOKEN_LIFETIME));
            if (user != null)
            {
                String refreshToken = newSecret();
                refreshTokens[refreshToken] = new JObject(new JProperty("client", clientId), new JProperty("user", user["userName"]), new JProperty("scope", scope));
                result["refresh_token"] = refreshToken;
                if (scope.Split(' ').Contains("openid"))
                {
                    result["id_token"] = issue(client, user, scope, "IT", clientId, nonce);
                }
            }
            sendJson(context, 200, result);
        }

        /// <summary>
        /// The client from HTTP Basic, or from client_id and a client_assertion signed with its key
        /// whose sub is the client.
        /// </summary>
        private JToken authenticateClient(String authorization, NameValueCollection form)
        {
            if (authorization != null && authorization.StartsWith("Basic "))
            {
                String[] idAndSecret = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
                JToken client = find("clients", "id", idAndSecret[0]);
                return client != null && idAndSecret.Length == 2 && client["secret"].ToString() == idAndSecret[1] ? client : null;
            }
            JObject assertion = checkAssertion(form["client_assertion"], form["client_id"]);
            return assertion != null && assertion["sub"]?.ToString() == form["client_id"] ? find("clients", "id", form["client_id"]) : null;
        }

        /// <summary>
        /// The claims of a JWT signed with the client's key that has not expired, else null.
        /// </summary>
        private JObject checkAssertion(String assertion, String clientId)
        {
            if (assertion == null || clientId == null || !clientKeys.ContainsKey(clientId))
            {
                return null;
            }
            try
            {
                JObject claims = JObject.Parse(JWT.Decode(assertion, clientKeys[clientId]));
                return claims["exp"] != null && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private String issue(JToken client, JToken user, String scope, String tokenType, String audience, String nonce)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            String tenant = data["tenant"].ToString();
            JObject claims = new JObject(
                new JProperty("iss", baseUrl),
                new JProperty("aud", audience),
                new JProperty("iat", now),
                new JProperty("exp", now + TOKEN_LIFETIME),
                new JProperty("jti", Guid.NewGuid().ToString()),
                new JProperty("sub", user != null ? user["userName"] : client["id"]),
                new JProperty("scope", scope),
                new JProperty("tok_type", tokenType),
                new JProperty("client_id", client["id"]),
                new JProperty("client_tenantname", tenant),
                new JProperty("tenant", tenant),
                new JProperty("sub_type", user != null ? "user" : "client"));
            if (user != null)
            {
                claims["user_id"] = user["id"];
                claims["user_tenantname"] = tenant;
                claims["user_displayname"] = user["displayName"];
            }
            if (tokenType == "AT")
            {
                claims["clientAppRoles"] = new JArray(getAppRoles(client).Select(role => role["display"]));
                if (user != null)
                {
                    claims["userAppRoles"] = new JArray(getAppRoles(user).Select(role => role["display"]));
                }
            }
            if (nonce != null)
            {
                claims["nonce"] = nonce;
            }
            return JWT.Encode(claims.ToString(Newtonsoft.Json.Formatting.None), signingKey, JwsAlgorithm.RS256, new Dictionary<String, Object> { { "kid", kid } });
        }

        /// <summary>
        /// Groups and app roles of the subject the body names: a user found by mappingAttribute, or
        /// a client when subjectType is "client" or there is no mappingAttribute.
        /// </summary>
        private void assert(HttpListenerContext context, String body)
        {
            String authorization = context.Request.Headers["Authorization"];
            JObject accessToken = null;
            try
            {
                accessToken = JObject.Parse(JWT.Decode(authorization.Substring("Bearer ".Length), signingKey));
            }
            catch (Exception)
            {
            }
            if (accessToken == null || accessToken["tok_type"]?.ToString() != "AT" || (long)accessToken["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                sendError(context, 401, "invalid_token", "A Bearer access token of this server is needed");
                return;
            }
            JObject query = JObject.Parse(body);
            String value = query["mappingAttributeValue"]?.ToString();
            JObject result = new JObject();
            if (query["subjectType"]?.ToString() == "client" || query["mappingAttribute"] == null)
            {
                JToken client = find("clients", "id", value);
                if (client != null)
                {
                    result["appRoles"] = new JArray(getAppRoles(client).Select(role => toAppRole(role)));
                }
            }
            else
            {
                JToken user = find("users", query["mappingAttribute"].ToString(), value);
                if (user != null)
                {
                    result["groups"] = new JArray(user["groups"].Select(id => find("groups", "id", id.ToString())).Select(group => new JObject(
                        new JProperty("value", group["id"]),
                        new JProperty("display", group["display"]),
                        new JProperty("$ref", baseUrl + "/admin/v1/Groups/" + group["id"]))));
                    result["appRoles"] = new JArray(getAppRoles(user).Select(role => toAppRole(role)));
                }
            }
            if (!result.HasValues)
            {
                sendError(context, 404, "not_found", "No such subject: " + value);
                return;
            }
            sendJson(context, 200, result);
        }

        private JObject toAppRole(JToken role)
        {
            return new JObject(
                new JProperty("value", role["id"]),
                new JProperty("display", role["display"]),
                new JProperty("$ref", baseUrl + "/admin/v1/AppRoles/" + role["id"]),
                new JProperty("appId", role["appId"]),
                new JProperty("appName", role["appName"]));
        }

        private IEnumerable<JToken> getAppRoles(JToken subject)
        {
            return subject["appRoles"].Select(id => find("appRoles", "id", id.ToString()));
        }

        /// <summary>
        /// The user with this user name and password, else null.
        /// </summary>
        private JToken signIn(String userName, String password)
        {
            JToken user = find("users", "userName", userName);
            return user != null && user["password"].ToString() == password ? user : null;
        }

        private JToken find(String list, String attribute, String value)
        {
            return data[list].FirstOrDefault(entry => value != null && entry[attribute]?.ToString() == value);
        }

        private static String newSecret()
        {
            return Base64Url.Encode(RandomNumberGenerator.GetBytes(24));
        }

        private static void sendError(HttpListenerContext context, int status, String error, String description)
        {
            sendJson(context, status, new JObject(new JProperty("error", error), new JProperty("error_description", description)));
        }

        private static void sendJson(HttpListenerContext context, int status, JObject json)
        {
            send(context, status, "application/json", json.ToString());
        }

        private static void send(HttpListenerContext context, int status, String contentType, String body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
