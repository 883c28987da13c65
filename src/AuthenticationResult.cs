/*
 * Holds the JSON reply of a token endpoint, hands out its token strings, and wraps one of them in
 * a token type on request. The constructor accepts only an object whose runtime type is exactly
 * JObject and throws otherwise; a null argument throws NullReferenceException from GetType.
 */
using Newtonsoft.Json.Linq;
using System;

namespace IDCSClient
{
    public class AuthenticationResult {
        private JObject result;
        public AuthenticationResult (Object result) 
        {
		    if (result.GetType ().Equals (typeof(JObject))) {
                this.result = (JObject)result;
		    } else { 
			    throw new IdcsException ("not a valid JObject");
		    }
	    }
	    public String getAccessToken () {
		    // A missing key makes the indexer return null, and ToString then throws; the same
		    // holds for the other two getters.
		    return result["access_token"].ToString();
	    }
	    public String getRefreshToken () {
            return result["refresh_token"].ToString();
        }
	    public String getIdToken () {
            return result["id_token"].ToString();
	    }
	    /// <summary>
	    /// The new token's JSON is set to a copy of the whole response, not to the token's own
	    /// claims. Any exception, including one from a missing field, is rethrown as IdcsException
	    /// with only its message, so no status is kept.
	    /// </summary>
	    public OAuthToken getToken (OAuthToken.TokenType type) 
        {
            try
            {
                OAuthToken token = null;
                if (type == OAuthToken.TokenType.ACCESS_TOKEN)
                {
                    token = new AccessToken(getAccessToken());
                }
                else if (type == OAuthToken.TokenType.ID_TOKEN)
                {
                    token = new IdToken(getIdToken());

                }
                else if (type == OAuthToken.TokenType.REFRESH_TOKEN)
                {
                    token = new RefreshToken(getRefreshToken());
                }
                else
                {
                    throw new IdcsException("unexpected Token type");
                }
                if (result != null)
                {
                    token.setJObject(new JObject(result));
                }
		        return token;
            }
            catch ( Exception e )
            {
                throw new IdcsException(e.Message);
            }
	    }
	    public JObject getResult () 
        {
            // Returns a copy, so callers cannot change the stored response.
            return new JObject(result); 
        }
    }
}
