/*
 * Contract for producing a serialized JWT string.
 */
namespace WelneDex.Client.Security.Jwt
{
    public interface IJwtIssuer
    {
        string GetToken();
    }
}
