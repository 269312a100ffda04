using System;
using System.Web;

namespace WelneDex.Client.Security.Jwt
{
    public class JwtIssuerHttpModule : IHttpModule
    {
        /// <summary>
        /// ASP.NET may create several HttpApplication instances, so Config.Init can run repeatedly
        /// and keeps the first issuer and credentials. Invalid settings throw here.
        /// </summary>
        public void Init(HttpApplication app)
        {
            Config.Init(app);
            app.PreSendRequestHeaders += App_PreSendRequestHeaders;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Headers and cookies can still be changed at this point, just before they are sent.
        /// </summary>
        private void App_PreSendRequestHeaders(object app, EventArgs e)
        {
            var ctx = ((HttpApplication)app).Context;

            // remove headers we don't need
            ctx.Response.Headers.Remove("Server");

            // JWT cookie manipulation - called only for shell
            if (ShouldCreateJwtCookie(ctx))
            {
                ctx.Response.Headers.Remove("ETag"); // ETag changes because of unique jwt (jwt.jti), so we remove it for shell
                ctx.Response.Headers.Remove("Last-Modified"); // let's remove also Last-Modified for shell
                var jwt = Config.JwtIssuer.GetToken();
                AttachJwtCookie(ctx, jwt);
            }
          
        }

        /// <summary>
        /// Status 400 or above never gets a cookie. Paths "/app/" and "/app/INDEX.HTML" qualify,
        /// "/app" does not.
        /// </summary>
        private static Boolean ShouldCreateJwtCookie(HttpContext ctx)
        {
            var request = ctx.Request;

            // Do not generate cookie if Response's status code indicates problem
            if(ctx.Response.StatusCode >= 400)
            {
                return false;
            }

            // Decide if JWT cookie should be created - it depends on Request URL ends with "/" or with "index.html".
            return request.Url.LocalPath.EndsWith("/")
                || request.Url.LocalPath.EndsWith("index.html", StringComparison.OrdinalIgnoreCase);
        }

        private static void AttachJwtCookie(HttpContext ctx, String jwt)
        {
            var cookie = new HttpCookie(Config.JwtTokenCookieName)
            {
                Value = jwt
            };

            // Secure is set only over HTTPS, so plain HTTP still receives the cookie. No Expires
            // is set, so it is a session cookie whatever the token's exp.
            if (ctx.Request.IsSecureConnection)
            {
                cookie.Secure = true;
            }

            ctx.Response.Cookies.Add(cookie);
        }
    }
}
