namespace IDCSClient
{
    public class RefreshToken : OAuthToken
    { 
            public RefreshToken(string accessToken) : base(accessToken)
            {
                // Sets the kind so getType reports REFRESH_TOKEN.
                type = TokenType.REFRESH_TOKEN;
            }
    }
}
