using Jose;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;

namespace IDCSClient
{
    /// <summary>
    /// Verifies a JWT's signature against the server's JWKS and checks its expiry, issuer and
    /// audience.
    /// </summary>
    public class TokenVerifier
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private Dictionary<string, string> options;
        private ObjectCache cache;

        /// <summary>
        /// The JWKS is kept in the given cache, under its URL, until the Jwk's expiry.
        /// </summary>
        public TokenVerifier(Dictionary<string, string> options, ObjectCache cache)
        {
            this.options = options;
            this.cache = cache;
        }

        private Jwk getJwk()
        {
            String jwksUrl = new MetadataManager(options, null).getMetaData().getJwksUrl();
            Jwk jwk = (Jwk)cache.Get(jwksUrl);
            if (jwk == null)
            {
                jwk = new Jwk(JObject.Parse(Utils.httpGet(jwksUrl, new Dictionary<string, string>())));
                CacheItemPolicy cip = new CacheItemPolicy();
                cip.AbsoluteExpiration = DateTimeOffset.FromUnixTimeSeconds(jwk.getExpiry());
                cache.Set(jwksUrl, jwk, cip);
            }
            return jwk;
        }

        /// <summary>
        /// Returns the payload, or null when the signature does not check against the JWKS key
        /// named by the header's kid (the first key when there is no kid), jose-jwt refuses the
        /// token's alg for an RSA key (none, HS256), or exp has passed by more than the
        /// TokenClockSkew option in seconds.
        /// </summary>
        public JObject verifyJwtToken(String token)
        {
            IDictionary<string, object> header = JWT.Headers(token);
            JToken key = null;
            foreach (JToken k in getJwk().getJwk()[Constants.KEYS])
            {
                if (!header.ContainsKey(Constants.HEADER_CLAIM_KEY_ID) || header[Constants.HEADER_CLAIM_KEY_ID].ToString().Equals(k[Constants.HEADER_CLAIM_KEY_ID]?.ToString()))
                {
                    key = k;
                    break;
                }
            }
            if (key == null)
            {
                log.Error("No key in the JWKS matches the token's kid");
                return null;
            }

            X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(key[Constants.X5C][0].ToString()));
            JObject payload;
            try
            {
                payload = JObject.Parse(JWT.Decode(token, cert.GetRSAPublicKey()));
            }
            catch (Exception e)
            {
                log.Error("Token signature check failed: " + e.Message);
                return null;
            }

            long clockSkew = options.ContainsKey(Constants.TOKEN_CLOCK_SKEW) ? long.Parse(options[Constants.TOKEN_CLOCK_SKEW]) : Constants.ID_TOKEN_CLOCK_SKEW_DEFAULT;
            if ((long)payload[Constants.TOKEN_CLAIM_EXPIRY] + clockSkew < DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                log.Error("Token has expired");
                return null;
            }
            return payload;
        }

        /// <summary>
        /// The payload, with no check of any kind.
        /// </summary>
        public JObject getUnVerifiedToken(String token)
        {
            return JObject.Parse(JWT.Payload(token));
        }

        public bool validateIssuer(JObject payload, String issuer)
        {
            return issuer != null && issuer.Equals(payload[Constants.TOKEN_CLAIM_ISSUER]?.ToString());
        }

        /// <summary>
        /// aud may be a string or an array. An ID token's must hold the ClientId. An access token's
        /// must hold the AudienceServiceUrl, or an aud entry followed by one of the token's scopes
        /// must be one of the FullyQualifiedScopes.
        /// </summary>
        public bool validateAudience(JObject payload, bool isIdToken)
        {
            JToken aud = payload[Constants.TOKEN_CLAIM_AUDIENCE];
            List<String> audiences = new List<String>();
            if (aud is JArray)
            {
                foreach (JToken item in aud)
                {
                    audiences.Add(item.ToString());
                }
            }
            else if (aud != null)
            {
                audiences.Add(aud.ToString());
            }

            if (isIdToken)
            {
                return options.ContainsKey(Constants.CLIENT_ID) && audiences.Contains(options[Constants.CLIENT_ID]);
            }
            if (options.ContainsKey(Constants.AUDIENCE_SERVICE_URL) && audiences.Contains(options[Constants.AUDIENCE_SERVICE_URL]))
            {
                return true;
            }
            List<String> fullyQualifiedScopes = Utils.getFullyQualifiedScopes(options);
            String scopes = payload[Constants.TOKEN_CLAIM_SCOPE]?.ToString() ?? "";
            foreach (String audience in audiences)
            {
                foreach (String scope in scopes.Split(' '))
                {
                    if (fullyQualifiedScopes.Contains(audience + scope))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
