/*
 * Builds and signs a JWT from the current Config options each time it is called.
 */
using System;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;

namespace WelneDex.Client.Security.Jwt
{
    internal class JwtIssuer : IJwtIssuer
    {
		/// <summary>
		/// Reading the options fresh gives every token a new jti GUID and current timestamps.
		/// Config.Init must have run, or the signing credentials are null.
		/// </summary>
		public String GetToken()
        {
            // Get options
            var jwtOptions = Config.JwtIssuerOptions;

            // Create token
            var claims = new Claim[]
            {
                new Claim(JwtRegisteredClaimNames.Iss, jwtOptions.Issuer),
                new Claim(JwtRegisteredClaimNames.Sub, jwtOptions.Subject),
                new Claim(JwtRegisteredClaimNames.Aud, jwtOptions.Audience),
                new Claim(JwtRegisteredClaimNames.Jti, jwtOptions.JtiGenerator()),
                new Claim(JwtRegisteredClaimNames.Iat, ToUnixEpochDate(jwtOptions.IssuedAt).ToString(), ClaimValueTypes.Integer64),
            };
            var token = new JwtSecurityToken(claims: claims, 
                notBefore: jwtOptions.NotBefore, 
                expires: jwtOptions.Expiration, 
                signingCredentials: jwtOptions.SigningCredentials);

            // Write jwt
            var handler = new JwtSecurityTokenHandler();
            return handler.WriteToken(token);
        }

		/// <summary>
		/// Rounds to whole seconds since the Unix epoch; 1970-01-01 00:01:30.6 UTC gives 91.
		/// </summary>
		private static long ToUnixEpochDate(DateTime date) => (long)Math.Round((date.ToUniversalTime() - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds);
    }
}
