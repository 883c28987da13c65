/*
 * Marks an OAuthToken as a refresh token by setting its type in the constructor.
 */
namespace IDCSClient
{
    public class RefreshToken : OAuthToken
    { 
            public RefreshToken(string refreshToken) : base(refreshToken)
            {
                type = TokenType.REFRESH_TOKEN;
            }
    }
}
