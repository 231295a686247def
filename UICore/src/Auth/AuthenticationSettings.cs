/*
 * Builds, from one environment number, the Azure AD B2C identifiers and URLs that sign-in needs:
 * client id, tenant, policy names, redirect URI, scopes, authority URLs and the backend activation
 * endpoint. Every value is set once in the constructor, and later fields are composed from earlier
 * ones, so the order of the assignments matters.
 */
namespace UICore.Auth
{
    internal class AuthenticationSettings
    {
        internal int EnvironmentId;          
        internal string TenantName;
        internal string Tenant;
        internal string ClientId;
        internal string PolicySignUpSignIn;
        internal string PolicyEditProfile;
        internal string RedirectUri;
        internal string[] CombinedScopes;
        internal string AzureAdB2CHostname;
        internal string PolicyReset;
        internal string AuthorityBase;
        internal string AuthoritySignUpSignIn;
        internal string AuthorityEditProfile;
        internal string AuthorityResetPassword;
        internal string ActivationUrl;

        /// <summary>
        /// Environment 1 selects QA, 3 selects production, and any other value (0, 2 or negative)
        /// falls to dev; both switches use this same mapping, so the activation host always matches
        /// the tenant.
        /// </summary>
        public AuthenticationSettings(int environment)
        {
            EnvironmentId = environment;
            var env = environment switch  // updates the backend activation url
            {
                1 => ".qa",
                3 => "",
                _ => ".dev"
            };

            switch (environment)
            {
                default:
                    ClientId = "YOUR_DEV_CLIENT_ID";
                    TenantName = "exampledevlogin";
                    break;
                case 1:
                    ClientId = "YOUR_QA_CLIENT_ID";
                    TenantName = "exampleqalogin";
                    break;
                case 3:
                    ClientId = "YOUR_PROD_CLIENT_ID";
                    TenantName = "examplelogin";
                    break;
            }
            ActivationUrl = $"https://www{env}.activation-service.example/Services/Auth/VisualLighting3Beta.ashx";

            Tenant = $"{TenantName}.onmicrosoft.com";
            PolicySignUpSignIn = "b2c_1a_signup_signin_dln_um"; // Update with your SUSI policy;
            PolicyEditProfile = "b2c_1a_dln_profile_edit"; // Update with your B2C policy

            RedirectUri = $"https://{TenantName}.b2clogin.com/oauth2/nativeclient";
            CombinedScopes = new[] { $"https://{Tenant}/elrond/visual3d_user" };
            AzureAdB2CHostname = $"{TenantName}.b2clogin.com";
            PolicyReset = "b2c_1_reset";  // reset password

            AuthorityBase = $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";
            AuthoritySignUpSignIn = AuthorityBase + PolicySignUpSignIn;
            AuthorityEditProfile = AuthorityBase + PolicyEditProfile;
            AuthorityResetPassword = AuthorityBase + PolicyReset;
        }

    }
}
