/*
 * Holds the shared string and number constants the client uses: keys looked up in the options
 * dictionary together with their fallback values, JWT header and claim names, identity service
 * REST paths and query fragments, OAuth parameter names and grant types, HTTP header and method
 * names, environment variable names and token validation levels. Option keys and the claim names
 * they default to are separate constants, so a caller's options can rename the claim a token is
 * read by while the default stays in place. IDCSUserAssert.assertClaims reads them that way.
 */
namespace IDCSClient
{
    /// <summary>
    /// Every member is const and is read through the class name; the class holds no state.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// ID_TOKEN_CLOCK_SKEW is the option key, and ID_TOKEN_CLOCK_SKEW_DEFAULT is the value to
        /// use when that key is absent.
        /// </summary>
        public const string ID_TOKEN_CLOCK_SKEW = "IdTokenClockSkew";
        public const int ID_TOKEN_CLOCK_SKEW_DEFAULT = 300;
        public const string ID_TOKEN_CLAIM_ISSUER = "IdTokenClaimIssuer";

        /// <summary>
        /// Option keys and default claim names come in pairs: the key names an entry in the options
        /// dictionary, and the _DEFAULT value is the claim to read when that entry is missing.
        /// </summary>
        public const string ID_TOKEN_CLAIM_APPROLES = "AppRolesTokenClaim";
        public const string ID_TOKEN_CLAIM_APPROLES_DEFAULT = "appRoles";

        public const string ID_TOKEN_CLAIM_GROUPS = "GroupsTokenClaim";
        public const string ID_TOKEN_CLAIM_GROUPS_DEFAULT = "groups";

        /// <summary>
        /// The username default is the standard subject claim, the same string as
        /// TOKEN_CLAIM_SUBJECT.
        /// </summary>
        public const string ID_TOKEN_CLAIM_USERNAME = "UserNameTokenClaim";
        public const string ID_TOKEN_CLAIM_USERNAME_DEFAULT = "sub";

        public const string ID_TOKEN_CLAIM_DISPLAYNAME_DEFAULT = "user_displayname";

        /// <summary>
        /// This key is the same string as USER_ID_TOK_CLAIM, and ID_TOKEN_CLAIM_TENANT equals
        /// USER_TENANT_TOKEN_CLAIM, so both constants of each pair read one options entry.
        /// </summary>
        public const string ID_TOKEN_CLAIM_USERID = "UserIDTokenClaim";
        public const string ID_TOKEN_CLAIM_USERID_DEFAULT = "user_id";

        public const string ID_TOKEN_CLAIM_TENANT = "TenantTokenClaim";
        public const string ID_TOKEN_CLAIM_TENANT_DEFAULT = "user_tenantname";

        public const string ID_TOKEN_HEADER_KEY = "idcs_user_assertion";

        public const string TOKEN_TYPE_JWT = "JWT";

        /// <summary>
        /// These are JWT header parameters (typ, kid, x5t), as opposed to the payload claims below.
        /// </summary>
        public const string HEADER_CLAIM_TYPE = "typ";
        public const string HEADER_CLAIM_KEY_ID = "kid";
        public const string HEADER_CLAIM_X5_THUMB= "x5t";

        /// <summary>
        /// Payload claim names read from decoded tokens: OAuthToken uses aud, iss, scope, tenant
        /// and sub, and assertClaims uses tok_type, sub_type, client_id, user_id and the two tenant
        /// name claims.
        /// </summary>
        public const string TOKEN_CLAIM_EXPIRY = "exp";
        public const string TOKEN_CLAIM_AUDIENCE = "aud";
        public const string TOKEN_CLAIM_ISSUER = "iss";
        public const string TOKEN_CLAIM_ISSUE_AT = "iat";
        public const string TOKEN_CLAIM_SCOPE = "scope";
        public const string TOKEN_CLAIM_TENANT = "tenant";
        public const string TOKEN_CLAIM_SUB_TYPE = "sub_type";
        public const string TOKEN_CLAIM_SUBJECT = "sub";
        public const string TOKEN_CLAIM_USER_APPROLES = "userAppRoles";
        public const string TOKEN_CLAIM_CLIENT_APPROLES = "clientAppRoles";

        public const string TOKEN_CLAIM_TOKEN_TYPE = "tok_type";
        public const string TOKEN_CLAIM_CLIENT_ID = "client_id";
        public const string TOKEN_CLAIM_USER_ID = "user_id";
        public const string TOKEN_CLAIM_CLIENT_TENANT = "client_tenantname";
        public const string TOKEN_CLAIM_USER_TENANT = "user_tenantname";

        /// <summary>
        /// Default names for the groups and app roles claims. assertClaims returns a token
        /// unchanged once either is present, unless only user token claims are enabled.
        /// </summary>
        public const string TOKEN_CLAIM_GROUPS = "groups";

        public const string TOKEN_CLAIM_APP_ROLES = "appRoles";

        /// <summary>
        /// Keys in the options dictionary for the service address. BASE_URL is the one
        /// Utils.getTenant and Utils.validateOptions use.
        /// </summary>
        public const string TENANT_HEADER_KEY = "x_resource_identity_domain_name";
        public const string HOST = "Host";
        public const string PORT = "Port";
        public const string PROTOCOL = "Protocol";
        public const string BASE_URL = "BaseUrl";
        /// <summary>
        /// MY_SCOPES is a scope value, not a path; the path constants that follow all begin with a
        /// slash.
        /// </summary>
        public const string MY_SCOPES = "urn:opc:idm:__myscopes__";
        public const string DISCOVERY_PATH = "/.well-known/idcs-configuration";

        /// <summary>
        /// {0} is a String.Format placeholder for the user id, e.g. formatting with 123 gives
        /// /admin/v1/Users/123. GET_GROUP_MEMBERSHIP_PATH adds a query that limits the result to
        /// the groups attribute.
        /// </summary>
        public const string GET_USER_PATH = "/admin/v1/Users/{0}";

        public const string GET_GROUP_MEMBERSHIP_PATH = "/admin/v1/Users/{0}?attributes=groups";
        public const string GET_ME_PATH = "/admin/v1/Me";
        public const string GET_APP_INFO_PATH = "/admin/v1/Apps";
        /// <summary>
        /// FQS_FILTER starts with ?, so it opens the query string itself. It ends in eq+, so the
        /// scope value to compare must be appended after it.
        /// </summary>
        public const string FQS_FILTER = "?filter=scopes.fqs+eq+";

        /// <summary>
        /// Keys of the options dictionary. Utils.validateOptions can fill CLIENT_ID, CLIENT_SECRET,
        /// AUDIENCE_SERVICE_URL, TOKEN_ISSUER, CROSS_TENANT and RESOURCE_TENANCY from environment
        /// variables.
        /// </summary>
        public const string CLIENT_ID = "ClientId";
        public const string CLIENT_SECRET = "ClientSecret";
        public const string CLIENT_TENANT = "ClientTenant";
        public const string AUDIENCE_SERVICE_URL = "AudienceServiceUrl";
        public const string RESOURCE_TENANCY = "ResourceTenancy";
        public const string CROSS_TENANT = "CrossTenant";
        public const string TOKEN_ISSUER = "TokenIssuer";
        public const string TOKEN_CLOCK_SKEW = "TokenClockSkew";

        /// <summary>
        /// APP_NAME, when set, is sent as appName in the assertion request. USER_ID_RES_ATTR
        /// overrides the mappingAttribute sent for users, which defaults to MAPPING_ATTR_ID.
        /// </summary>
        public const string APP_NAME = "AppName";
        public const string USER_ID_RES_ATTR = "UserIDResourceAttribute";

        /// <summary>
        /// These options rename the claims that assertClaims reads the client or user id and tenant
        /// from.
        /// </summary>
        public const string CLIENT_ID_TOK_CLAIM = "ClientIDTokenClaim";
        public const string USER_ID_TOK_CLAIM = "UserIDTokenClaim";
        public const string CLIENT_TENANT_TOK_CLAIM = "ClientTenantTokenClaim";
        public const string USER_TENANT_TOKEN_CLAIM = "TenantTokenClaim";
        /// <summary>
        /// This value is read with bool.Parse, so it must be true or false in any letter case; any
        /// other text throws FormatException.
        /// </summary>
        public const string ONLY_USER_TOK_CLAIM_ENABLED = "OnlyUserTokenClaimsEnabled";

        public const string GROUP_TOKEN_CLAIM = "GroupsTokenClaim";
        public const string APP_ROLE_TOKEN_CLAIM = "AppRolesTokenClaim";

        /// <summary>
        /// TOKEN_VALIDATION_LEVEL takes one of the VALIDATION_LEVEL_ values below.
        /// FULLY_QUALIFIED_SCOPES holds a comma-separated list that Utils.getFullyQualifiedScopes
        /// splits.
        /// </summary>
        public const string TOKEN_VALIDATION_LEVEL = "TokenValidationLevel";
        public const string FULLY_QUALIFIED_SCOPES  = "FullyQualifiedScopes";

        /// <summary>
        /// Property names in an OAuth token endpoint JSON response.
        /// </summary>
        public const string ACCESS_TOKEN = "access_token";
        public const string REFRESH_TOKEN = "refresh_token";
        public const string ID_TOKEN = "id_token";

        //cache params
        public const string META_DATA_CACHE_TTL = "MetaDataCacheTTL";
        /// <summary>
        /// Cache settings come as an option key plus a default. CACHE_TTL_DEFAULT,
        /// CACHE_MAX_SIZE_DEFAULT and TOKEN_CACHE_TTL_DEFAULT have no option key here. assertClaims
        /// does not read any of these; it sets its own expiry.
        /// </summary>
        public const long META_DATA_CACHE_TTL_DEFAULT = 86400;
        public const string META_DATA_CACHE_MAX_SIZE = "MetaDataCacheMaxSize";
        public const int META_DATA_CACHE_MAX_SIZE_DEFAULT = 1000;

        public const string USER_CACHE_TTL = "UserCacheTTL";
        public const int USER_CACHE_TTL_DEFAULT = 86400;
        public const string USER_CACHE_MAX_SIZE = "UserCacheMaxSize";
        public const int USER_CACHE_MAX_SIZE_DEFAULT = 10000;

        public const int CACHE_TTL_DEFAULT = 86400;
        public const int CACHE_MAX_SIZE_DEFAULT = 10000;
        public const int TOKEN_CACHE_TTL_DEFAULT = 120000;
        
        public const string FQS_RESOURCE_CACHE_TTL = "FQSResourceTTL";
        public const int FQS_RESOURCE_CACHE_TTL_DEFAULT = 600;

        public const string META_OPENID_CONFIGURATION = "openid-configuration";
        public const string META_OPENID_CONFIGURATION_ISSUER = "issuer";
        public const string META_OPENID_CONFIGURATION_TOKEN_ENDPOINT = "token_endpoint";
        public const string META_OPENID_CONFIGURATION_AUTHORIZATION_ENDPOINT = "authorization_endpoint";

        public const string META_ACCESS_CONFIGURATION = "access-configuration";
        public const string META_ACCESS_CONFIGURATION_ASSERTER_ENDPOINT = "asserter_endpoint";
        public const string META_OPENID_CONFIGURATION_ENDSESSION_ENDPOINT = "end_session_endpoint";

        public const string META_JWKS_URI = "jwks_uri";

        //For Logging
        public const string LOG_LEVEL = "LogLevel";
        public const string CONSOLE_LOG = "ConsoleLog";


        //jwks parameters
        public const string KEYS = "keys";
        /// <summary>
        /// Field names of a JSON Web Key Set: keys holds the list, x5c a key's certificate chain
        /// and alg its algorithm.
        /// </summary>
        public const string X5C = "x5c";
        public const string ALG = "alg";

        public const string UTF8 = "utf-8";
        /// <summary>
        /// Header names. HEADER_AUTHORIZATION carries a value built from AUTH_BEARER or AUTH_BASIC.
        /// </summary>
        public const string HEADER_AUTHORIZATION = "Authorization";
        public const string HEADER_CONTENT = "Content-type";

        //parameter keys
        public const string PARAM_USER_NAME = "username";
        /// <summary>
        /// Parameter names of OAuth 2.0 and OpenID Connect requests.
        /// </summary>
        public const string PARAM_PASSWORD = "password";
        public const string PARAM_CLIENT_ID = "client_id";
        public const string PARAM_RESPONSE_TYPE = "response_type";
        public const string PARAM_REDIRECT_URI = "redirect_uri";
        public const string PARAM_ASSERTION = "assertion";
        public const string PARAM_CLIENT_ASSERTION = "client_assertion";
        public const string PARAM_CLIENT_ASSERTION_TYPE = "client_assertion_type";
        public const string PARAM_SCOPE = "scope";
        public const string PARAM_STATE = "state";
        public const string PARAM_GRANT_TYPE = "grant_type";
        public const string PARAM_CODE = "code";
        public const string PARAM_NONCE = "nonce";
        public const string PARAM_REFRESH_TOKEN = "refresh_token";

        public const string PARAM_ATTRIBUTES = "attributes";
        public const string PARAM_POST_LOGOUT_URI = "post_logout_redirect_uri";
        public const string PARAM_ID_TOKEN_HINT = "id_token_hint";
        /// <summary>
        /// A comma-separated attribute list. The last item is a SCIM extension attribute, written
        /// as the schema URN, a colon and the attribute name.
        /// </summary>
        public const string USER_ATTRIBUTES = "username,displayname,emails,groups,urn:ietf:params:scim:schemas:oracle:idcs:extension:user:User:appRoles";

        /// <summary>
        /// The string includes its own double quotes because assertClaims turns it into a JSON
        /// string with JToken.Parse; without them parsing would fail.
        /// </summary>
        public const string IDCS_ASSERTER_SCHEMA = "\"urn:ietf:params:scim:schemas:oracle:idcs:Asserter\"";
        /// <summary>
        /// Property names of the asserter request body that assertClaims builds.
        /// </summary>
        public const string IDCS_APPNAME_FILTER_ATTRIB = "appName";
        public const string IDCS_MAPPING_ATTRIBUTE = "mappingAttribute";
        public const string IDCS_MAPPING_ATTRIBUTE_VALUE = "mappingAttributeValue";
        public const string MAPPING_ATTR_ID = "id";
        public const string IDCS_SCHEMAS = "schemas";
        public const string IDCS_INCLUDE_MEMBERSHIPS = "includeMemberships";


        //Auth method
        public const string AUTH_BASIC = "Basic {0}";
        /// <summary>
        /// These are String.Format templates where {0} takes the credential, e.g. AUTH_BEARER with
        /// token abc gives Bearer abc.
        /// </summary>
        public const string AUTH_BEARER = "Bearer {0}";

        //Grants
        public const string RESPONSE_TYPE_CODE = "code";
        /// <summary>
        /// grant_type values. GRANT_ASSERTION is the JWT bearer grant, and ASSERTION_JWT is the
        /// client_assertion_type for a JWT client assertion.
        /// </summary>
        public const string GRANT_CLIENT_CRED = "client_credentials";
        public const string GRANT_AUTHZ_CODE = "authorization_code";
        public const string GRANT_PASSWORD = "password";
        public const string GRANT_REFRESH_TOKEN = "refresh_token";
        public const string GRANT_ASSERTION = "urn:ietf:params:oauth:grant-type:jwt-bearer";
        public const string ASSERTION_JWT = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

        //content types
        public const string WWW_FORM_ENCODED = "application/x-www-form-urlencoded";

        /// <summary>
        /// APPLICATION_JSON is the content type that assertClaims posts.
        /// </summary>
        public const string APPLICATION_JSON = "application/json";
        //Claims

        public const string CLAIM_USER_NAME = "userName";
        public const string CLAIM_DISPLAY_NAME = "displayName";
        public const string CLAIM_ID = "id";
        public const string CLAIM_IDENTITY_DOMAIN = "identityDomain";
        public const string CLAIM_ID_TOKEN = "_idToken";

        public const string CLAIM_ACTIVE = "active";
        public const string CLAIM_META = "meta";

        //Http methods
        public const string METHOD_GET = "GET";
        /// <summary>
        /// METHOD_POST is used for the asserter request, and METHOD_GET by Utils.httpGet.
        /// </summary>
        public const string METHOD_POST = "POST";
        /// <summary>
        /// Fields of each entry in a SCIM groups array are display, value and $ref; the app role
        /// fields below reuse the same three names.
        /// </summary>
        public const string CLAIM_GROUPS = "groups";
        public const string CLAIM_GROUP_DISPLAY_NAME = "display";
        public const string CLAIM_GROUP_ID = "value";
        public const string CLAIM_GROUP_LOCATION = "$ref";

        /// <summary>
        /// App roles sit under this extension schema URN, not at the top level of the user
        /// resource, matching the last entry of USER_ATTRIBUTES.
        /// </summary>
        public const string CLAIM_USER_EXTENSIONS = "urn:ietf:params:scim:schemas:oracle:idcs:extension:user:User";
        public const string CLAIM_APP_ROLES = "appRoles";
        public const string CLAIM_APP_ROLE_DISPLAY = "display";
        public const string CLAIM_APP_ROLE_APPNAME = "appName";
        public const string CLAIM_APP_ROLE_ADMIN = "adminRole";
        public const string CLAIM_APP_ROLE_APPID = "appId";
        public const string CLAIM_APP_ROLE_VALUE = "value";
        public const string CLAIM_APP_ROLE_LOCATION = "$ref";

        //Environment variables
        public const string ORA_IDCS_BASE_URL = "ORA_IDCS_BASE_URL";
        /// <summary>
        /// Environment variables that Utils.validateOptions reads. Each maps to one option key,
        /// e.g. ORA_IDCS_ISSUER_URL to TokenIssuer and ORA_IDCS_FQS_RESOURCE to
        /// FullyQualifiedScopes.
        /// </summary>
        public const string ORA_IDCS_CLIENT_ID = "ORA_IDCS_CLIENT_ID";
        public const string ORA_IDCS_CLIENT_SECRET = "ORA_IDCS_CLIENT_SECRET";
        public const string ORA_IDCS_AUDIENCE_URL = "ORA_IDCS_AUDIENCE_URL";
        public const string ORA_IDCS_ISSUER_URL = "ORA_IDCS_ISSUER_URL";
        public const string ORA_IDCS_CROSS_TENANT = "ORA_IDCS_CROSS_TENANT";
        public const string ORA_IDCS_RESOURCE_TENANCY = "ORA_IDCS_RESOURCE_TENANCY";
        public const string ORA_IDCS_TOKEN_VALIDATION_LEVEL = "ORA_IDCS_TOKEN_VALIDATION_LEVEL";
        public const string ORA_IDCS_FQS_RESOURCE = "ORA_IDCS_FQS_RESOURCE";
        

        //validation types
        public const string VALIDATION_LEVEL_NONE = "NONE";
        /// <summary>
        /// Values for the TokenValidationLevel option.
        /// </summary>
        public const string VALIDATION_LEVEL_SIGNATURE = "SIGNATURE";
        public const string VALIDATION_LEVEL_NORMAL = "NORMAL";
        public const string VALIDATION_LEVEL_FULL = "FULL";

        //Audience Str
        public const string NECESSARY_AUDIENCE_PREFIX = "urn:opc:resource:scope:";
        /// <summary>
        /// Audience prefixes. Both AUDIENCE_SCOPE_ values below begin with
        /// NECESSARY_AUDIENCE_PREFIX.
        /// </summary>
        public const string LOGICALGUID_AUDIENCE_PREFIX = "urn:opc:lbaas:logicalguid";

        //Necessary scopes
        public const string AUDIENCE_SCOPE_ACCOUNT = "urn:opc:resource:scope:account";
        public const string AUDIENCE_SCOPE_TAG = "urn:opc:resource:scope:tag";

        //OpenId
        public const string OPEN_ID = "openid";
    }
}
