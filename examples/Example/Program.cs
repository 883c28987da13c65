using IDCSClient;
using System;
using System.Collections.Generic;

namespace Example
{
    //Gets a client-credentials token and verifies it. The options come from the ORA_IDCS_*
    //environment variables, which Utils.validateOptions reads when five or more are set.
    public static class Program
    {
        public static void Main(String[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            AuthenticationManager manager = new AuthenticationManager(options);

            String scope = options[Constants.AUDIENCE_SERVICE_URL] + "read";
            String token = manager.clientCredentials(scope).getAccessToken();
            AccessToken accessToken = manager.verifyAccessToken(token);

            Console.WriteLine("subject: " + accessToken.getSubject());
            Console.WriteLine("scope: " + accessToken.getScope());
            Console.WriteLine("client app roles: " + String.Join(", ", accessToken.getClientAppRoles()));
            foreach (AppRole appRole in accessToken.getAppRoles())
            {
                Console.WriteLine("app role: " + appRole.getName() + " (" + appRole.getAppName() + ")");
            }
        }
    }
}
