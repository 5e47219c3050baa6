/*
 * Contract for sending a method, body and bearer token, returning a CommunityResponse.
 */
namespace ForeverLauncher
{
public interface ICommunityTransport{
    CommunityResponse Send(string method,string body,string bearerToken);
}
}
