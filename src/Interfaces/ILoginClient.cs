/*
 * Contract for getting a token response, and for discarding the cached one so the next Login
 * fetches it anew.
 */
using Clients.Notify.Models;
using RestSharp;

namespace Clients.Notify.Interfaces
{
    public interface ILoginClient
    {
        RestResponse<LoginResponse> Login();
        
        void ClearTokenFromCache();
    }
}
