/*
 * Per-token settings whose time values default to the moment the instance is created.
 */
using System;
using Microsoft.IdentityModel.Tokens;

namespace WelneDex.Client.Security.Jwt
{
    internal class JwtIssuerOptions
    {
        public string Issuer { get; set; }

        public string Subject { get; set; }

        public string Audience { get; set; }

        public DateTime NotBefore { get; set; } = DateTime.UtcNow;

        public DateTime IssuedAt { get; set; } = DateTime.UtcNow;

        public TimeSpan ValidFor { get; set; } = TimeSpan.FromMinutes(1440); // 24 hours = 1440 min

        /// <summary>
        /// Computed on every read, e.g. issued at 10:00 with 60 minutes gives 11:00.
        /// </summary>
        public DateTime Expiration => IssuedAt.Add(ValidFor);

        /// <summary>
        /// Each call of the delegate returns a new GUID string.
        /// </summary>
        public Func<String> JtiGenerator => () => Guid.NewGuid().ToString();

        public SigningCredentials SigningCredentials { get; set; }
    }
}
