using IdcsStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace IDCSClient.Tests
{
    //The identity server stand-in, started once for the whole run on a free port, and the values
    //of its standin.json that the tests use.
    public static class StandInServer
    {
        public const String CLIENT_ID = "standin-client";
        public const String AUDIENCE = "https://service.standin.test/";
        public const String USER = "alice";
        public const String PASSWORD = "alice-pass";
        public static readonly String BaseUrl = start();

        private static String start()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            StandIn standIn = new StandIn(Path.Combine(AppContext.BaseDirectory, "standin.json"));
            standIn.start("http://127.0.0.1:" + port);
            return standIn.getBaseUrl();
        }

        public static Dictionary<string, string> options()
        {
            return new Dictionary<string, string> { { "BaseUrl", BaseUrl }, { "ClientId", CLIENT_ID }, { "ClientSecret", "standin-secret" }, { "AudienceServiceUrl", AUDIENCE } };
        }

        //A manager with the stand-in's options, each given option and value pair set over them.
        public static AuthenticationManager manager(params String[] optionsAndValues)
        {
            Dictionary<string, string> options = StandInServer.options();
            for (int i = 0; i < optionsAndValues.Length; i += 2)
            {
                options[optionsAndValues[i]] = optionsAndValues[i + 1];
            }
            return new AuthenticationManager(options);
        }

        //An assertion signed with the client's key, as the client would make it.
        public static String assertion(String subject)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return manager().generateAssertion(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "client-key.pem")),
                new Dictionary<String, Object> { { "kid", CLIENT_ID } },
                new Dictionary<String, Object> { { "sub", subject }, { "iss", CLIENT_ID }, { "aud", BaseUrl }, { "iat", now }, { "exp", now + 300 } }, "RS256");
        }

        //Logs in at the authorize URL as a browser would, and returns where the login redirects.
        public static Uri login(String authorizeUrl, String password = PASSWORD)
        {
            using (HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                String page = browser.GetStringAsync(authorizeUrl).Result;
                if (!page.Contains("<form method=\"post\""))
                {
                    throw new InvalidOperationException("no login form: " + page);
                }
                HttpResponseMessage response = browser.PostAsync(authorizeUrl, new FormUrlEncodedContent(new Dictionary<string, string> { { "username", USER }, { "password", password } })).Result;
                return response.StatusCode == HttpStatusCode.Redirect ? response.Headers.Location : null;
            }
        }

        public static String code(Uri redirect)
        {
            return System.Web.HttpUtility.ParseQueryString(redirect.Query)["code"];
        }
    }
}
