using Jose;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using static IDCSClient.Tests.StandInServer;

namespace IDCSClient.Tests
{
    //One test a job of AuthenticationManager, against the identity server stand-in.
    public class JobTests
    {
        /// <summary>
        /// Reads sub without any signature check; the tests only need to know whom the server
        /// named.
        /// </summary>
        private static String subject(String token)
        {
            return Newtonsoft.Json.Linq.JObject.Parse(JWT.Payload(token))["sub"].ToString();
        }

        [Fact]
        public void AuthorizationCodeUrlLeadsToTheLoginAndBackWithCodeAndState()
        {
            String url = manager().getAuthorizationCodeUrl("http://localhost/callback", "openid", "state-1", null, "nonce-1");

            Assert.StartsWith(BaseUrl, url);
            Uri redirect = login(url);
            Assert.Equal("localhost", redirect.Host);
            Assert.NotEmpty(code(redirect));
            Assert.Contains("state=state-1", redirect.Query);
            Assert.Null(login(url, "wrong"));
        }

        [Fact]
        public void AuthorizationCodeGivesTokensAndChecksTheNonce()
        {
            AuthenticationManager manager = StandInServer.manager();
            String url = manager.getAuthorizationCodeUrl("http://localhost/callback", "openid", "s", null, "nonce-1");

            AuthenticationResult result = manager.authorizationCode(code(login(url)), "nonce-1");
            Assert.Equal(USER, subject(result.getAccessToken()));
            Assert.Equal(USER, subject(result.getIdToken()));
            Assert.NotEmpty(result.getRefreshToken());

            // A fresh login is needed for each exchange, as a code is removed once redeemed; the
            // ID token holds nonce-1 while nonce-2 is expected.
            IdcsException e = Assert.Throws<IdcsException>(() => manager.authorizationCode(code(login(url)), "nonce-2"));
            Assert.Contains("Nonce didn't match", e.Message);

            String withoutNonce = manager.getAuthorizationCodeUrl("http://localhost/callback", "openid", "s", null);
            // With no nonce in the URL the ID token carries none, and an expected nonce still
            // fails the match.
            e = Assert.Throws<IdcsException>(() => manager.authorizationCode(code(login(withoutNonce)), "nonce-1"));
            Assert.Contains("Nonce didn't match", e.Message);
        }

        [Fact]
        public void ResourceOwnerGivesUserTokensAndStatusOnAWrongPassword()
        {
            AuthenticationResult result = manager().resourceOwner(USER, PASSWORD, "openid");
            Assert.Equal(USER, subject(result.getAccessToken()));
            Assert.NotEmpty(result.getIdToken());

            IdcsException e = Assert.Throws<IdcsException>(() => manager().resourceOwner(USER, "wrong", null));
            Assert.Equal(400, e.getStatus());
        }

        [Fact]
        public void RefreshTokenGivesANewAccessToken()
        {
            AuthenticationResult first = manager().resourceOwner(USER, PASSWORD, "read");

            AuthenticationResult second = manager().refreshToken(first.getRefreshToken(), null);
            Assert.NotEqual(first.getAccessToken(), second.getAccessToken());
            Assert.Equal(USER, subject(second.getAccessToken()));
            Assert.Throws<IdcsException>(() => manager().refreshToken("unknown", null));
        }

        [Fact]
        public void ClientCredentialsGivesAClientToken()
        {
            Assert.Equal(CLIENT_ID, subject(manager().clientCredentials("read").getAccessToken()));
            // A wrong client secret fails client authentication at the token endpoint, which
            // answers 401.
            Assert.Equal(401, Assert.Throws<IdcsException>(() => manager("ClientSecret", "wrong").clientCredentials(null)).getStatus());
        }

        [Fact]
        public void UserAssertionGivesATokenForTheAssertedUser()
        {
            Assert.Equal(USER, subject(manager().userAssertion(assertion(USER), "read").getAccessToken()));
        }

        [Fact]
        public void ClientAssertionGivesATokenForTheAssertedUser()
        {
            AuthenticationResult result = manager().clientAssertion(assertion(USER), assertion(CLIENT_ID), "read");
            Assert.Equal(USER, subject(result.getAccessToken()));
            // The client assertion's sub is the user rather than the client, so client
            // authentication fails with 401.
            Assert.Equal(401, Assert.Throws<IdcsException>(() => manager().clientAssertion(assertion(USER), assertion(USER), null)).getStatus());
        }

        [Fact]
        public void VerifyAccessTokenGivesClaimsRolesAndGroups()
        {
            String token = manager().resourceOwner(USER, PASSWORD, "read").getAccessToken();

            AccessToken accessToken = manager().verifyAccessToken(token);
            Assert.Equal(USER, accessToken.getSubject());
            Assert.Equal("read", accessToken.getScope());
            // The client and user app roles are claims of the token, while groups and getAppRoles
            // come from the asserter endpoint's answer for the user.
            Assert.Equal(new List<String> { "Service Caller" }, accessToken.getClientAppRoles());
            Assert.Equal(new List<String> { "Viewer" }, accessToken.getUserAppRoles());
            Assert.Equal(new[] { "Employees", "Admins" }, accessToken.getGroups().Select(g => g.getDisplayName()));
            Assert.Equal(new[] { "Viewer" }, accessToken.getAppRoles().Select(r => r.getName()));

            String[] parts = manager().clientCredentials("read").getAccessToken().Split('.');
            // The forgery keeps the genuine payload and kid but is signed with a new key, so only
            // the signature check can refuse it.
            String forged = JWT.Encode(JWT.Payload(parts[0] + "." + parts[1] + "."), RSA.Create(2048), JwsAlgorithm.RS256, new Dictionary<String, Object> { { "kid", JWT.Headers(token)["kid"].ToString() } });
            Assert.Equal("Failed to verify Token", Assert.Throws<IdcsException>(() => manager().verifyAccessToken(forged)).Message);

            String other = manager().clientCredentials("read").getAccessToken();
            Assert.Equal("Failed to validate Audience", Assert.Throws<IdcsException>(() => manager("AudienceServiceUrl", "https://other.test/").verifyAccessToken(other)).Message);
        }

        [Fact]
        public void VerifyIdTokenGivesTheUser()
        {
            IdToken idToken = manager().verifyIdToken(manager().resourceOwner(USER, PASSWORD, "openid").getIdToken());

            Assert.Equal(USER, idToken.GetUserName());
            Assert.Equal("Alice Example", idToken.GetDisplayName());
            Assert.Equal("u-1001", idToken.GetUserId());
            Assert.Equal("standin", idToken.GetIdentityDomain());
            // Group ids come back in the order the user's groups are listed in the data.
            Assert.Equal(new[] { "g-employees", "g-admins" }, idToken.getGroups().Select(g => g.getGroupId()));
            Assert.Throws<IdcsException>(() => manager().verifyIdToken(" "));
        }

        [Fact]
        public void LogoutUrlIsTheEndSessionEndpoint()
        {
            String url = manager().getLogoutUrl("http://localhost/bye", "id.token.hint", "s1");

            // The logout URL is the discovery document's end_session_endpoint, with each parameter
            // URL-encoded.
            Assert.StartsWith(BaseUrl + "/oauth2/v1/userlogout?", url);
            Assert.Contains("post_logout_redirect_uri=http%3A%2F%2Flocalhost%2Fbye", url);
            Assert.Contains("state=s1", url);
            Assert.Contains("id_token_hint=id.token.hint", url);
        }
    }
}
