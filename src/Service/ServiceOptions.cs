/*
 * Holds the gateway service's startup settings as one record, filled in by ServiceOptionsBinder
 * from the command line, EPGW_ environment variables or configuration, in that order of
 * precedence. Nullable members stay null when no source supplies them.
 */
#nullable enable

namespace Keysight.Gateways.Service
{
    public record ServiceOptions
    {
        public bool StdIn
        {
            get;
            set;
        }

        public string? Username
        {
            get;
            set;
        }

        public string? Password
        {
            get;
            set;
        }

        public string? HttpsUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null when neither the command line, the environment nor configuration gives a
        /// port.
        /// </summary>
        public int? HttpsPort
        {
            get;
            set;
        }

        public string? HttpsKeyPassword
        {
            get;
            set;
        }

        public string? HttpsKeyPath
        {
            get;
            set;
        }

        public string? HttpsCertPath
        {
            get;
            set;
        }

        public bool EnableEggcloud
        {
            get;
            set;
        }

        /// <summary>
        /// Not nullable: the binder substitutes 5900 when no source gives a value.
        /// </summary>
        public int EggCloudVncPort
        {
            get;
            set;
        }

        public string? OidcAuthority
        {
            get;
            set;
        }

        public string? OidcClientSecret
        {
            get;
            set;
        }

        public string? OidcClientId
        {
            get;
            set;
        }
    }
}
