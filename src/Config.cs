/*
 * Reads the JWT issuing settings from appSettings and turns them into signing credentials, a
 * shared issuer and fresh options for each token. Init must run first: it validates the settings,
 * then creates the issuer and loads the credentials only if they are still unset. Signing uses a
 * LocalMachine certificate found by thumbprint (RS256) or the configured secret as a symmetric key
 * (HS256), chosen by the UseCert flag. Only the credentials and issuer are cached; the options and
 * cookie name are read from the settings again on every access.
 */
using System;
using System.Configuration;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using Microsoft.IdentityModel.Tokens;

namespace WelneDex.Client.Security.Jwt
{
    internal class Config
    {
        /// <summary>
        /// Keys into appSettings, shared by the property readers, LoadSigningCredentials and
        /// ValidateSettings.
        /// </summary>
        public class SettingName
        {
            public const string Subject = "WelneDex.Jwt.Subject";
            public const string Issuer = "WelneDex.Jwt.Issuer";
            public const string Audience = "WelneDex.Jwt.Audience";
            public const string ValidForMinutes = "WelneDex.Jwt.ValidForMinutes";
            public const string CookieName = "WelneDex.Jwt.CookieName";
            public const string UseCert = "WelneDex.Jwt.UseCert";
            public const string CertSubject = "WelneDex.Jwt.CertSubject";
            public const string CertThumbprint = "WelneDex.Jwt.CertThumbprint";
            public const string Secret = "WelneDex.Jwt.Secret";
        }

        /// <summary>
        /// Null until Init runs; options built before that carry no signing credentials.
        /// </summary>
        private static SigningCredentials _signingCredentials;

        /// <summary>
        /// Validation comes first, so LoadSigningCredentials only sees a checked UseCert and a
        /// checked thumbprint or secret. The ?? checks make a repeated call keep the existing
        /// issuer and credentials.
        /// </summary>
        public static void Init(HttpApplication app)
        {
            ValidateSettings();
            JwtIssuer = JwtIssuer ?? new JwtIssuer();
            _signingCredentials = _signingCredentials ?? LoadSigningCredentials();
        }

        public static IJwtIssuer JwtIssuer { get; private set; }

        /// <summary>
        /// A new instance on each read, so its NotBefore and IssuedAt defaults take the current
        /// time for every token. ValidForMinutes "60" becomes a one-hour lifetime.
        /// </summary>
        public static JwtIssuerOptions JwtIssuerOptions
        {
	        get
	        {
				var appSettings = ConfigurationManager.AppSettings;
		        return new JwtIssuerOptions
		        {
                    Issuer = appSettings[SettingName.Issuer],
                    Audience = appSettings[SettingName.Audience],
			        Subject = appSettings[SettingName.Subject],
			        ValidFor = TimeSpan.FromMinutes(Int32.Parse(appSettings[SettingName.ValidForMinutes])),
			        SigningCredentials = _signingCredentials,
		        };
	        }
        }

        public static String JwtTokenCookieName
        {
            get
            {
				var appSettings = ConfigurationManager.AppSettings;
                return appSettings[SettingName.CookieName];
			}
        }

        private static SigningCredentials LoadSigningCredentials()
        {
			var appSettings = ConfigurationManager.AppSettings;
			// Exact, case-sensitive match; ValidateSettings accepts only "True" or "False".
			if (appSettings[SettingName.UseCert] == "True")
            {
                var thumbprint = appSettings[SettingName.CertThumbprint];
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // With validOnly set to true, only certificates that pass chain validation are
                // returned.
                var certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                store.Close();

                if (certs.Count > 0)
                {
                    // If several certificates match, the first one is used.
                    return new SigningCredentials(new X509SecurityKey(certs[0]), "RS256");
                }
                else
                {
                    throw new SecurityException($"JWT Issuer Erroor - X509 Certificate with thumbprint '{thumbprint}' has not been found.");
                }
            }
            else
            {
                var secret = appSettings[SettingName.Secret];
                return new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), "HS256");
            }
        }

        private static void ValidateSettings()
        {
            var appSettings = ConfigurationManager.AppSettings;

            // Throws ConfigurationErrorsException when the value is null or empty or the validator
            // returns false. Any other exception, such as a FormatException from Int32.Parse, is
            // wrapped in the same type, so callers only need to catch one kind of exception.
            Action<String, Func<String, Boolean>> validate = (key, customValidator) =>
            {
                try
                {
                    var value = appSettings[key];

                    if (String.IsNullOrEmpty(value) ||
                        customValidator != null && !customValidator(value))
                    {
                        throw new ConfigurationErrorsException($"Missing or invalid configuration - appSeetings['{key}']");
                    }
                }
                catch (ConfigurationErrorsException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ConfigurationErrorsException($"Missing or invalid configuration - appSeetings['{key}']'", ex);
                }
            };

            // general settings
            validate(SettingName.CookieName, null);
            validate(SettingName.Subject, null);
            validate(SettingName.Issuer, null);
            validate(SettingName.Audience, null);
            // "abc" fails to parse and is wrapped; "0" or "-5" are rejected as not positive.
            validate(SettingName.ValidForMinutes, v => Int32.Parse(v) > 0);
            validate(SettingName.UseCert, v => v == "True" || v == "False");

            // cert/secret settings
            if (appSettings[SettingName.UseCert] == "True")
            {
                // Spaces are removed before counting, so a thumbprint written in space-separated
                // groups still counts as 40 characters.
                validate(SettingName.CertThumbprint, v => v.Replace(" ", "").Length == 40); // sha-1
            }
            else
            {
                validate(SettingName.Secret, v => v.Length >= 16); // at least 16 chars: HS256 needs a key of 128 bits or more
            }
        }
    }
}
