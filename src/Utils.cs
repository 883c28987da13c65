/*
 * Static helpers shared by the client: reading the tenant from BaseUrl, building query strings,
 * overlaying options from environment variables, extracting PEM bodies, splitting the fully
 * qualified scopes option, hashing with SHA-256, and making GET requests that turn non-200 replies
 * into IdcsException. No helper keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IDCSClient
{
    public static class Utils
    {
        public static string getTenant(Dictionary<string, string> options)
        {
            if (!options.ContainsKey(Constants.BASE_URL))
            {
                throw new ArgumentException("BaseUrl is not provided in options");
            }
            var uri = new Uri(options[Constants.BASE_URL]);
            string tenant = uri.Host.Split('.')[0];
            return tenant;
        }

        /// <summary>
        /// Values are URL-encoded but keys are not, and no leading ? is added. For example, {a: "1
        /// 2", b: "x"} gives a=1+2&amp;b=x, and an empty dictionary gives an empty string. The
        /// counter i puts &amp; after every pair but the last.
        /// </summary>
        public static string getQueryString(Dictionary<string, string> parameters)
        {
            string queryParam = "";
            int i = 1;
            foreach (var p in parameters)
            {
                queryParam = queryParam + p.Key + "=" + WebUtility.UrlEncode(p.Value);
                queryParam = queryParam + ((i != parameters.Count) ? "&" : String.Empty);
                i++;
            }
            return queryParam;
        }
        /// <summary>
        /// Reads nine environment variables into a scratch dictionary and copies them over the
        /// caller's options only when at least five are set. With four or fewer, none are applied
        /// and options are returned as passed. The caller's dictionary is changed in place and also
        /// returned.
        /// </summary>
        public static Dictionary<string, string> validateOptions(Dictionary<string, string> options)
        {
            var optionsFromEnv = new Dictionary<string, string>();

            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_BASE_URL) !=null)
            {
                optionsFromEnv[Constants.BASE_URL] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_BASE_URL);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CLIENT_ID) != null)
            {
                optionsFromEnv[Constants.CLIENT_ID] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CLIENT_ID);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CLIENT_SECRET) != null)
            {
                optionsFromEnv[Constants.CLIENT_SECRET] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CLIENT_SECRET);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_AUDIENCE_URL) != null)
	    { 
                optionsFromEnv[Constants.AUDIENCE_SERVICE_URL] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_AUDIENCE_URL);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_ISSUER_URL) != null)
            {
                optionsFromEnv[Constants.TOKEN_ISSUER] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_ISSUER_URL);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CROSS_TENANT) !=null)
            {
                optionsFromEnv[Constants.CROSS_TENANT]= Environment.GetEnvironmentVariable(Constants.ORA_IDCS_CROSS_TENANT);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_RESOURCE_TENANCY) != null)
            {
                optionsFromEnv[Constants.RESOURCE_TENANCY] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_RESOURCE_TENANCY);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_TOKEN_VALIDATION_LEVEL) != null)
            {
                optionsFromEnv[Constants.TOKEN_VALIDATION_LEVEL] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_TOKEN_VALIDATION_LEVEL);
            }
            if (Environment.GetEnvironmentVariable(Constants.ORA_IDCS_FQS_RESOURCE) != null)
            {
                optionsFromEnv[Constants.FULLY_QUALIFIED_SCOPES] = Environment.GetEnvironmentVariable(Constants.ORA_IDCS_FQS_RESOURCE);
            }

            //configuration is successful
            if (optionsFromEnv.Count >= 5)
            {
                foreach(var item in optionsFromEnv)
                {
                    options[item.Key] = optionsFromEnv[item.Key];
                }
            }

            return options;
        }

        /// <summary>
        /// Returns the base64 body between the BEGIN and END markers for the given section, e.g.
        /// CERTIFICATE, or null when either marker is missing. Convert.FromBase64String skips
        /// whitespace, so line breaks inside the body are accepted.
        /// </summary>
        public static byte[] getBytesFromPEM(string pemString, string section)
        {
	        var header = String.Format("-----BEGIN {0}-----", section);
	        var footer = String.Format("-----END {0}-----", section);

	        var start = pemString.IndexOf(header, StringComparison.Ordinal);
            if (start < 0) return null;

            start += header.Length;
	        // end is the body's length, not a position: the footer index minus start. It is
	        // negative when no footer follows the header.
	        var end = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

    	    if (end < 0) return null;

            return Convert.FromBase64String(pemString.Substring(start, end));
        }

        /// <summary>
        /// Splits the FullyQualifiedScopes option on commas, trims each part and drops blanks. For
        /// example, " a, ,b " gives [a, b], and a missing option gives an empty list.
        /// </summary>
        public static List<String> getFullyQualifiedScopes(Dictionary<string, string> options)
        {
            var l = new List<String>();
            if (options.ContainsKey(Constants.FULLY_QUALIFIED_SCOPES))
            {
                var values = options[Constants.FULLY_QUALIFIED_SCOPES].Split(',');
                foreach (var value in values)
                {
                    if (!value.Trim().Equals(""))
                    {

                        l.Add(value.Trim());
                    }
                }
            }
            return l;
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, two per byte.
        /// </summary>
        public static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// GETs the url with the given headers and returns the body. Any status but 200 throws
        /// IdcsException with the status and the body.
        /// </summary>
        public static string httpGet(string url, Dictionary<string, string> headers)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = Constants.METHOD_GET;
            foreach (var header in headers)
            {
                req.Headers.Add(header.Key, header.Value);
            }
            HttpWebResponse response;
            // A non-success status arrives as WebException; its response is kept so the body goes
            // into the IdcsException below. Without a response, as on a connection failure, the
            // exception is rethrown.
            try
            {
                response = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }
            using (response)
            {
                MemoryStream stream_buffer = new MemoryStream();
                response.GetResponseStream().CopyTo(stream_buffer);
                String resBuffer = Encoding.UTF8.GetString(stream_buffer.ToArray());
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IdcsException((int)response.StatusCode, resBuffer);
                }
                return resBuffer;
            }
        }

        /// <summary>
        /// Both null and whitespace-only strings count as empty.
        /// </summary>
        public static bool isEmpty(String s)
        {
            if ((s == null) || (s.Trim().Equals("")))
                return true;
            else
                return false;
        }

    }
}
