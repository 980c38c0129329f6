/*
 * Sends a text message to a phone number by posting JSON to the messages endpoint, with
 * Authenticator adding the bearer token to each request via this client's own LoginClient. On a
 * 401 it clears the cached token and sends the same request once more, so the authenticator has to
 * fetch a fresh token. Exceptions are logged and returned inside a response rather than thrown.
 */
using System;
using System.Net;
using Clients.General.Extensions;
using Clients.Notify.Authentication;
using Clients.Notify.Interfaces;
using Clients.Notify.Models;
using LazyCache;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.Notify.Clients
{
    public class NotifyClient : INotifyClient
    {
        private const string BaseUrl = "https://notifyapi.example";
        private const string MessagesPath = "/api/v1/messages";

        private readonly RestClient _restClient;
        private readonly ILoginClient _loginClient;
        private readonly ILogger _logger;

        public NotifyClient(IAppCache appCache, ILogger logger)
        {
            // The login client is built here rather than injected, so which token it caches
            // depends on the appCache passed in.
            _loginClient = new LoginClient(appCache, logger);
            _logger = logger;
            ServicePointManager.UseNagleAlgorithm = false;

            var restClientOptions = new RestClientOptions
            {
                BaseUrl = new Uri(Environment.GetEnvironmentVariable("NOTIFY_API_URL") ?? BaseUrl),
                MaxTimeout = (int) TimeSpan.FromSeconds(3).TotalMilliseconds,
                ThrowOnDeserializationError = false
            };

            _restClient = new RestClient(restClientOptions)
            {
                Authenticator = new Authenticator(_loginClient, _logger)
            }.UseNewtonsoftJson();
        }

        public RestResponse SendMessage(string recipientPhone, string messageText)
        {
            try
            {
                var messagesBody = new MessagesBody
                {
                    RecipientPhone = recipientPhone,
                    MessageText = messageText
                };
                
                var request = new RestRequest
                {
                    Resource = MessagesPath,
                    Method = Method.Post
                }.AddJsonBody(messagesBody);
                
                var response = _restClient.Execute(request, _logger);

                // Only a 401 leads to a retry; any other status, success or failure, is returned
                // as is. The retry happens at most once, and its result is returned even if it is
                // another 401.
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    return response;
                }
                
                // Clearing first makes the authenticator's Login call reach the auth server
                // instead of reusing the rejected token. The same request object is resent, and
                // its old Authorization value gets replaced.
                _loginClient.ClearTokenFromCache();
                return _restClient.Execute(request, _logger);
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred sending message to client: {ErrorMessage}", e.Message);
                return new RestResponse
                {
                    ErrorException = e,
                    ErrorMessage = e.Message
                };
            }
        }
    }
}
