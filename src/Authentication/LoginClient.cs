/*
 * Fetches an OAuth client-credentials access token from the auth server through CachedExecute,
 * using a fixed cache key and a 24-hour span. The base URL comes from the NOTIFY_AUTH_URL
 * environment variable when it is set. A failed or tokenless response has its cache key removed at
 * once, so the next Login call goes back to the server. ClearTokenFromCache gives callers the same
 * eviction, for example after a 401. Errors do not escape Login; they come back inside a response
 * with ErrorException set.
 */
using System;
using System.Net;
using Clients.General.Extensions;
using Clients.Notify.Interfaces;
using Clients.Notify.Models;
using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.Notify.Authentication
{
    public class LoginClient : ILoginClient
    {
        /// <summary>
        /// Login and ClearTokenFromCache share this key, so eviction only reaches the token if both
        /// use the same value.
        /// </summary>
        private const string NotifyTokenCacheKey = "notify-selvetec-token";
        private const string BaseUrl = "https://auth.example";
        private const string LoginPath = "oauth/token";

        private readonly RestClient _restClient;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        public LoginClient(IAppCache appCache, ILogger logger)
        {
            _appCache = appCache;
            _logger = logger;
            // This is a process-wide static setting, not scoped to this client, and it turns off
            // Nagle's algorithm for the process's connections.
            ServicePointManager.UseNagleAlgorithm = false;

            // The 3-second timeout works out to 3000 ms. With deserialization errors not thrown, a
            // malformed body leaves Data null, and the check below treats that as a failed login.
            var restClientOptions = new RestClientOptions
            {
                BaseUrl = new Uri(Environment.GetEnvironmentVariable("NOTIFY_AUTH_URL") ?? BaseUrl),
                MaxTimeout = (int) TimeSpan.FromSeconds(3).TotalMilliseconds,
                ThrowOnDeserializationError = false
            };

            _restClient = new RestClient(restClientOptions).UseNewtonsoftJson();
        }

        public void ClearTokenFromCache()
        {
            _appCache.Remove(NotifyTokenCacheKey);
        }

        public RestResponse<LoginResponse> Login()
        {
            try
            {
                var content = new LoginBody
                {
                    ClientId = "YOUR_CLIENT_ID",
                    ClientSecret = "YOUR_CLIENT_SECRET",
                    Audience = "https://notifyapi.example/",
                    GrantType = "client_credentials"
                };

                var request = new RestRequest
                    {
                        Resource = LoginPath,
                        Method = Method.Post
                    }
                    .AddOrUpdateHeader("Content-Type", "application/json")
                    .AddOrUpdateHeader("Accept", "*/*")
                    .AddJsonBody(content);

                var response = _restClient.CachedExecute<LoginResponse>(request, _logger,
                    _appCache, TimeSpan.FromHours(24), NotifyTokenCacheKey);

                // Evicting here stops a failed or tokenless result under this key from being
                // reused for the rest of the 24 hours. The failed response is still returned to
                // the caller.
                if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Data?.AccessToken))
                {
                    ClearTokenFromCache();
                }
                
                return response;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while getting access token to fabrikam messages service: {ErrorMessage}", e.Message);

                // Data stays null on this response, which Authenticator reports as an empty
                // response.
                return new RestResponse<LoginResponse>
                {
                    ErrorException = e,
                    ErrorMessage = e.Message
                };
            }
        }
    }
}
