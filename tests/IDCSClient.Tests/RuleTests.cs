using System;
using Xunit;
using static IDCSClient.Tests.StandInServer;

namespace IDCSClient.Tests
{
    //The rules the jobs rest on. A verified token is cached for 120 s, so each case that expects
    //another outcome gets a token of its own.
    public class RuleTests
    {
        private const String OTHER_AUDIENCE = "https://other.test/";

        /// <summary>
        /// A new client-credentials token each call, so no case reuses another's cached
        /// verification.
        /// </summary>
        private static String freshToken()
        {
            return manager().clientCredentials("read").getAccessToken();
        }

        private static String verifyFails(AuthenticationManager manager, String token)
        {
            return Assert.Throws<IdcsException>(() => manager.verifyAccessToken(token)).Message;
        }

        [Fact]
        public void ValidationLevelAndAudienceRules()
        {
            Assert.Equal("Failed to validate Audience", verifyFails(manager("AudienceServiceUrl", OTHER_AUDIENCE), freshToken()));
            // At NORMAL and NONE levels the wrong audience is accepted; only with no level set is
            // it checked.
            Assert.Equal(CLIENT_ID, manager("AudienceServiceUrl", OTHER_AUDIENCE, "TokenValidationLevel", "NORMAL").verifyAccessToken(freshToken()).getSubject());
            Assert.Equal(CLIENT_ID, manager("AudienceServiceUrl", OTHER_AUDIENCE, "TokenValidationLevel", "NONE").verifyAccessToken(freshToken()).getSubject());
            // A fully qualified scope equal to the real audience plus the granted scope read lets
            // the token pass; the write scope in the next line does not.
            Assert.Equal(CLIENT_ID, manager("AudienceServiceUrl", OTHER_AUDIENCE, "FullyQualifiedScopes", "x, " + AUDIENCE + "read").verifyAccessToken(freshToken()).getSubject());
            Assert.Equal("Failed to validate Audience", verifyFails(manager("AudienceServiceUrl", OTHER_AUDIENCE, "FullyQualifiedScopes", AUDIENCE + "write"), freshToken()));

            String idToken = manager().resourceOwner(USER, PASSWORD, "openid").getIdToken();
            // An ID token issued to CLIENT_ID must fail for a manager with another ClientId.
            Assert.Equal("Failed to validate Audience", Assert.Throws<IdcsException>(() => manager("ClientId", "another-client").verifyIdToken(idToken)).Message);
        }

        [Fact]
        public void ClockSkewMovesTheExpiry()
        {
            //The stand-in's tokens live 3600 s: a skew of -3700 s puts their expiry in the past.
            Assert.Equal("Failed to verify Token", verifyFails(manager("TokenClockSkew", "-3700"), freshToken()));
            // With -3500 s the 3600 s expiry stays 100 s in the future.
            Assert.Equal(CLIENT_ID, manager("TokenClockSkew", "-3500").verifyAccessToken(freshToken()).getSubject());
        }

        [Fact]
        public void NonceRules()
        {
            AuthenticationManager manager = StandInServer.manager();
            String url = manager.getAuthorizationCodeUrl("http://localhost/callback", "openid", null, null, "nonce-1");
            // The URL carries a nonce with openid scope, but the exchange is given none, so it
            // must fail on the nonce.
            Assert.Contains("Nonce should not be null", Assert.Throws<IdcsException>(() => manager.authorizationCode(code(login(url)))).Message);

            // Without openid no nonce goes into the URL and the exchange succeeds.
            String withoutOpenId = manager.getAuthorizationCodeUrl("http://localhost/callback", "read", null, null, "nonce-1");
            Assert.DoesNotContain("nonce", withoutOpenId);
            Assert.NotEmpty(manager.authorizationCode(code(login(withoutOpenId))).getAccessToken());
        }

        [Fact]
        public void DiscoveryFailureCarriesTheStatus()
        {
            Assert.Equal(404, Assert.Throws<IdcsException>(() => manager("BaseUrl", BaseUrl + "/missing").clientCredentials(null)).getStatus());
        }
    }
}
