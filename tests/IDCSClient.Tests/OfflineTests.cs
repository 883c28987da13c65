/*
 * Exercises AuthenticationManager.generateAssertion, AuthenticationResult and Utils with keys made
 * on the spot and inline JSON, so no request leaves the process. Each test builds its own manager
 * from an empty option dictionary. claims() hands out a fresh claim set on every call, so one
 * test's removals never reach another.
 */
using IDCSClient;
using Jose;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Xunit;

namespace IDCSClient.Tests
{
    //What runs without the identity server: assertions, token responses and the rules in Utils.
    public class OfflineTests
    {
        /// <summary>
        /// Builds the five claims the assertion rules are tested for, with exp 300 s after iat; a
        /// new dictionary each call, so removing one entry leaves later calls whole.
        /// </summary>
        private static Dictionary<String, Object> claims()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new Dictionary<String, Object> { { "sub", "alice" }, { "iss", "app" }, { "aud", "http://127.0.0.1/" }, { "iat", now }, { "exp", now + 300 } };
        }

        [Fact]
        public void GenerateAssertionSignsWithTheGivenKey()
        {
            RSA key = RSA.Create(2048);
            AuthenticationManager manager = new AuthenticationManager(new Dictionary<string, string>());

            // ExportRSAPrivateKeyPem writes a PKCS#1 block while the next test uses PKCS#8, so
            // both PEM forms are covered; the header check below expects RS512 from this
            // lower-case "rs512".
            String assertion = manager.generateAssertion(key.ExportRSAPrivateKeyPem(), new Dictionary<String, Object> { { "kid", "k1" } }, claims(), "rs512");

            // Only the public half is imported, so a successful decode proves the signature rather
            // than possession of the private key.
            RSA publicHalf = RSA.Create();
            publicHalf.ImportSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo(), out _);
            // Spaces are stripped so the check holds however the payload JSON is spaced.
            Assert.Contains("\"sub\":\"alice\"", JWT.Decode(assertion, publicHalf).Replace(" ", ""));
            IDictionary<string, object> header = JWT.Headers(assertion);
            Assert.Equal("RS512", header["alg"].ToString());
            Assert.Equal("JWT", header["typ"].ToString());
            // A different 2048-bit key must fail the signature check with jose-jwt's
            // IntegrityException.
            Assert.Throws<IntegrityException>(() => JWT.Decode(assertion, RSA.Create(2048)));

            ECDsa ecKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The EC case uses the same kid header with "es256" and a P-256 key; decoding with
            // that key checks the signature.
            String ecAssertion = manager.generateAssertion(ecKey.ExportECPrivateKeyPem(), new Dictionary<String, Object> { { "kid", "k1" } }, claims(), "es256");
            Assert.Contains("\"sub\":\"alice\"", JWT.Decode(ecAssertion, ecKey).Replace(" ", ""));
        }

        [Fact]
        public void GenerateAssertionNeedsEveryClaimAndAKeyHeader()
        {
            AuthenticationManager manager = new AuthenticationManager(new Dictionary<string, string>());
            String pem = RSA.Create(2048).ExportPkcs8PrivateKeyPem();
            // Each pass drops exactly one claim but keeps an x5t header, so the IdcsException can
            // only come from the missing claim.
            foreach (String claim in new[] { "sub", "exp", "aud", "iss", "iat" })
            {
                Dictionary<String, Object> partial = claims();
                partial.Remove(claim);
                Assert.Throws<IdcsException>(() => manager.generateAssertion(pem, new Dictionary<String, Object> { { "x5t", "t" } }, partial, null));
            }
            // All claims are present but the header has neither kid nor x5t, and the message must
            // match exactly.
            IdcsException e = Assert.Throws<IdcsException>(() => manager.generateAssertion(pem, new Dictionary<String, Object>(), claims(), null));
            Assert.Equal("No kid or x5t present in header", e.Message);
            // A null algorithm with a PKCS#8 RSA key still has to yield an assertion.
            Assert.NotNull(manager.generateAssertion(pem, new Dictionary<String, Object> { { "x5t", "t" } }, claims(), null));
        }

        [Fact]
        public void GetTokenGivesEachTypeAndFailsOnAMissingOne()
        {
            // The response holds access and refresh tokens but no id_token, which drives the
            // failure case below.
            AuthenticationResult result = new AuthenticationResult(JObject.Parse("{\"access_token\":\"at\",\"refresh_token\":\"rt\"}"));

            OAuthToken access = result.getToken(OAuthToken.TokenType.ACCESS_TOKEN);
            Assert.IsType<AccessToken>(access);
            Assert.Equal("at", access.getToken());
            Assert.Equal(OAuthToken.TokenType.REFRESH_TOKEN, result.getToken(OAuthToken.TokenType.REFRESH_TOKEN).getType());
            // Asking for a type the response lacks throws rather than returning null.
            Assert.Throws<IdcsException>(() => result.getToken(OAuthToken.TokenType.ID_TOKEN));
            Assert.Throws<IdcsException>(() => new AuthenticationResult("{}"));
        }

        [Fact]
        public void UtilsRules()
        {
            // A space becomes + and & becomes %26, with pairs joined by & in dictionary order.
            Assert.Equal("a=x+y&b=%26", Utils.getQueryString(new Dictionary<string, string> { { "a", "x y" }, { "b", "&" } }));
            Assert.Equal("", Utils.getQueryString(new Dictionary<string, string>()));
            // Entries are split on commas and trimmed, and blank ones are dropped.
            Assert.Equal(new List<String> { "a", "b" }, Utils.getFullyQualifiedScopes(new Dictionary<string, string> { { "FullyQualifiedScopes", " a, ,b" } }));
            Assert.Empty(Utils.getFullyQualifiedScopes(new Dictionary<string, string>()));
            // The tenant is the first label of the BaseUrl host; with no BaseUrl an
            // ArgumentException is expected.
            Assert.Equal("t1", Utils.getTenant(new Dictionary<string, string> { { "BaseUrl", "https://t1.example.test" } }));
            Assert.Throws<ArgumentException>(() => Utils.getTenant(new Dictionary<string, string>()));
            Assert.Equal(new byte[] { 1, 2, 3 }, Utils.getBytesFromPEM("-----BEGIN X-----\nAQID\n-----END X-----", "X"));
            // Without the END line there is no body to decode and the result is null.
            Assert.Null(Utils.getBytesFromPEM("-----BEGIN X-----\nAQID\n", "X"));
            Assert.True(Utils.isEmpty(" "));
            // 64 characters is two per byte of the 32-byte SHA-256 digest, as hex text gives.
            Assert.Equal(64, Utils.ComputeSha256Hash("a").Length);
        }
    }
}
