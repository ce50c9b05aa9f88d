namespace AM.Web.Utilities.Startup.Authorization {
    public static class AuthorizationConstants {
        public const string ReportingClientClaimType = "ReportingClient";

        /// <summary>
        /// Name of the default authentication policy, this policy will
        /// make sure that the authentication is done by a valid token.
        /// </summary>
        public static string AuthenticatedPolicyName {
            get => "Authenticated";
        }

        public static string UsernameClaimType {
            get { return "amusername"; }
        }

        public static string TokenIssuer {
            get { return "AutomationMachine"; }
        }

        /// <summary>
        /// Set from configuration at startup. The token signing key is built from it, so it must be
        /// set before any token is created.
        /// </summary>
        public static string TokenSecret { get; set; }

        public static int TokenLifetimeInMinutes {
            // Issued tokens expire two hours after creation.
            get => 120;
        }
    }
}
