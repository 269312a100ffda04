/*
 * Exercises the JWT-issuing module end to end through the shared SiteHost fixture, where each URL
 * prefix selects one differently configured application. Responses are taken apart by small
 * helpers: one finds the jwt Set-Cookie header, one extracts the token from it, and one decodes
 * the error page. Issued tokens are validated against either an HMAC key or the fixture's
 * certificate. The tests cover signing, lifetime, cookie placement, the Secure flag and the errors
 * reported for each invalid setting.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace WelneDex.Client.Security.Jwt.Tests
{
    public class JwtIssuerHttpModuleTests : IClassFixture<SiteHost>
    {
        readonly SiteHost site;

        public JwtIssuerHttpModuleTests(SiteHost site) => this.site = site;

        /// <summary>
        /// Returns null when no Set-Cookie header starts with "jwt=", so tests can assert that the
        /// cookie is absent.
        /// </summary>
        static string Cookie(HttpResponseMessage response) =>
            response.Headers.TryGetValues("Set-Cookie", out var values) ? values.FirstOrDefault(v => v.StartsWith("jwt=")) : null;

        /// <summary>
        /// Keeps the text before the first attribute, so "jwt=a.b.c; path=/; secure" yields
        /// "a.b.c". It throws if there is no cookie.
        /// </summary>
        static string Token(HttpResponseMessage response) => Cookie(response).Split(';')[0].Substring("jwt=".Length);

        /// <summary>
        /// HTML-decoding turns entities such as &amp;#39; back into quotes, so the error-page
        /// assertions can match plain text.
        /// </summary>
        static string Page(HttpResponseMessage response) => WebUtility.HtmlDecode(response.Content.ReadAsStringAsync().Result);

        /// <summary>
        /// ValidIssuer is the 8080 address, not the 18080 port the requests go through. Validation
        /// also checks the lifetime, so an expired token fails here.
        /// </summary>
        static JwtSecurityToken Validate(string token, SecurityKey key)
        {
            new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
            {
                IssuerSigningKey = key,
                ValidIssuer = "http://127.0.0.1:8080/",
                ValidAudience = "welnedex-api",
            }, out var validated);
            return (JwtSecurityToken)validated;
        }

        [Fact]
        public void ShellPageGetsSignedTokenCookieWithoutLastModified()
        {
            var response = site.Get(SiteHost.Http + "/ok/app/");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Null(response.Content.Headers.LastModified);
            var token = Validate(Token(response), new SymmetricSecurityKey(Encoding.ASCII.GetBytes("example-secret-change-me-0123456789")));
            Assert.Equal("HS256", token.Header.Alg);
            Assert.Equal("shell", token.Subject);
            // Allows one second either way around a 60-minute lifetime, that is 3600 seconds.
            Assert.InRange((token.ValidTo - token.ValidFrom).TotalSeconds, 3599, 3601);
            // A second request must carry a different jti. The token is only parsed here, not
            // validated.
            Assert.NotEqual(token.Id, new JwtSecurityToken(Token(site.Get(SiteHost.Http + "/ok/app/"))).Id);
        }

        [Fact]
        public void OnlyShellPagesWithoutErrorGetTheCookieSecureOverHttps()
        {
            Assert.NotNull(Cookie(site.Get(SiteHost.Http + "/ok/app/index.html")));

            var other = site.Get(SiteHost.Http + "/ok/app/other.txt");
            Assert.Null(Cookie(other));
            // Non-shell files keep their Last-Modified header, unlike the shell page.
            Assert.NotNull(other.Content.Headers.LastModified);

            var missing = site.Get(SiteHost.Http + "/ok/missing/");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Null(Cookie(missing));

            Assert.DoesNotContain("secure", Cookie(site.Get(SiteHost.Http + "/ok/app/")));
            Assert.Contains("secure", Cookie(site.Get(SiteHost.Https + "/ok/app/")));
        }

        [Fact]
        public void CertificateModeSignsWithTheCertificateFoundByThumbprint()
        {
            var token = Validate(Token(site.Get(SiteHost.Http + "/cert/app/")), new X509SecurityKey(site.Cert));
            Assert.Equal("RS256", token.Header.Alg);

            var unknown = site.Get(SiteHost.Http + "/nocert/app/");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            // The error page quotes the configured thumbprint of forty zeros.
            Assert.Contains($"'{new string('0', 40)}' has not been found", Page(unknown));
        }

        [Theory]
        [InlineData("nocookie", "WelneDex.Jwt.CookieName", "ConfigurationErrorsException")]
        [InlineData("badminutes", "WelneDex.Jwt.ValidForMinutes", "FormatException")]
        [InlineData("shortsecret", "WelneDex.Jwt.Secret", "ConfigurationErrorsException")]
        [InlineData("badthumb", "WelneDex.Jwt.CertThumbprint", "ConfigurationErrorsException")]
        public void InvalidSettingFailsEveryRequestNamingTheKey(string app, string key, string exception)
        {
            // Each application breaks exactly one setting, and the page must name both its key and
            // the exception type.
            var response = site.Get($"{SiteHost.Http}/{app}/app/");
            var page = Page(response);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains($"appSeetings['{key}']", page);
            Assert.Contains(exception, page);
        }
    }
}
