/*
 * Derives every Azure AD B2C and licensing endpoint for one environment from a few base values,
 * all computed once in the constructor. BridgeEnvironment supplies the client ID, tenant name and
 * host prefix, and AzureSettings builds the tenant, scopes and authority URLs from them by string
 * concatenation. AzureClient builds its MSAL public client from ClientId and AuthoritySignUpSignIn
 * and requests CombinedScopes. It switches to AuthorityResetPassword on a password-reset error and
 * hands ActivationUrl to the licensing client.
 */
namespace WarpBridge.Authorization
{
    class AzureSettings
    {
        internal readonly int[] Ports = new int[] { 56987, 54321 };

        internal int EnvironmentId;
        internal string TenantName;
        internal string Tenant;
        internal string ClientId;
        internal string PolicySignUpSignIn;
        internal string PolicyEditProfile; // not used currently
        internal string[] CombinedScopes;
        internal string AzureAdB2CHostname;
        internal string PolicyReset;

        internal string AuthorityBase;
        internal string AuthoritySignUpSignIn;
        internal string AuthorityEditProfile; // not used currently
        internal string AuthorityResetPassword;

        internal string ActivationUrl;
        /// <summary>
        /// When this variable is set, its value replaces the computed activation URL exactly as
        /// given.
        /// </summary>
        internal const string ActivationUrlSetting = "WARPBRIDGE_ACTIVATION_URL";

        public AzureSettings(int environment)
        {
            // Stored after normalization, so EnvironmentId reports Production whatever value the
            // caller passed.
            EnvironmentId = BridgeEnvironment.NormalizeForBuild(environment);

            string hostPrefix = BridgeEnvironment.GetHostPrefix(EnvironmentId);

            ClientId = BridgeEnvironment.GetClientId(EnvironmentId);
            TenantName = BridgeEnvironment.GetTenantName(EnvironmentId);

            // For Production the host prefix is empty, so the host begins with "www" and nothing
            // else.
            // Setting WARPBRIDGE_ACTIVATION_URL points the licensing client at another server
            // (here: the always-refusing stand-in in stubs/LicenseServer on 127.0.0.1).
            ActivationUrl = Environment.GetEnvironmentVariable(ActivationUrlSetting)
                ?? $"https://www{hostPrefix}.vendor-portal.example/Services/Auth";

            Tenant = TenantName + ".onmicrosoft.com";

            PolicySignUpSignIn = "b2c_1a_signup_signin_dln_um";
            PolicyEditProfile = "b2c_1a_dln_profile_edit";
            PolicyReset = "b2c_1_reset";

            CombinedScopes = new[] { "https://" + Tenant + "/elrond/brimeren_user" };

            AzureAdB2CHostname = TenantName + ".b2clogin.com";
            AuthorityBase = $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";

            AuthoritySignUpSignIn = AuthorityBase + PolicySignUpSignIn;
            AuthorityEditProfile = AuthorityBase + PolicyEditProfile;
            AuthorityResetPassword = AuthorityBase + PolicyReset;
        }
    }

    static class BridgeEnvironment
    {
        public const int Dev = 0;
        public const int QA = 1;
        public const int Production = 3;

        /// <summary>
        /// Ignores its argument and returns Production, so each Get method below takes its default
        /// arm for any input.
        /// </summary>
        public static int NormalizeForBuild(int environment) => Production;

        public static string GetName(int environment)
        {
            return NormalizeForBuild(environment) switch
            {
                Dev => "Dev",
                QA => "QA",
                _ => "Production",
            };
        }

        public static string GetHostPrefix(int environment)
        {
            return NormalizeForBuild(environment) switch
            {
                Dev => ".dev",
                QA => ".qa",
                _ => string.Empty,
            };
        }

        public static string GetClientId(int environment)
        {
            return NormalizeForBuild(environment) switch
            {
                Dev => "<dev-client-id>",
                QA => "<qa-client-id>",
                _ => "<production-client-id>",
            };
        }

        public static string GetTenantName(int environment)
        {
            return NormalizeForBuild(environment) switch
            {
                Dev => "examplevendordevlogin",
                QA => "examplevendorqalogin",
                _ => "examplevendorlogin",
            };
        }
    }
}
