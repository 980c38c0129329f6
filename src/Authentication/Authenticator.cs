/*
 * Attaches a bearer token to each outgoing RestSharp request by asking the injected login client
 * for a token just before the request is sent. A failed or empty login is logged rather than
 * thrown, so the request then goes out without an Authorization header.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using Clients.Notify.Interfaces;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;

namespace Clients.Notify.Authentication
{
    public class Authenticator : IAuthenticator
    {
        private readonly ILoginClient _loginClient;
        private readonly ILogger _logger;
        
        public Authenticator(ILoginClient loginClient, ILogger logger)
        {
            _loginClient = loginClient;
            _logger = logger;
        }
        
        public ValueTask Authenticate(RestClient client, RestRequest request)
        {
            // A null client or request returns a completed ValueTask at once, without calling the
            // login client.
            if (client == null)
            {
                return default;
            }

            if (request == null)
            {
                return default;
            }

            try
            {
                var loginResult = _loginClient.Login();

                var loginInfo = loginResult?.Data;

                // Login returns a response rather than throwing, so a failed call shows up here as
                // null Data and becomes an exception for the catch below.
                if (loginInfo == null)
                {
                    throw new AuthenticationException("An empty response was received.");
                }

                if (string.IsNullOrWhiteSpace(loginInfo.AccessToken))
                {
                    throw new AuthenticationException($"Empty token received: {loginResult.Content}.");
                }
                
                // AddOrUpdateHeader replaces existing values, so when the same request is
                // authenticated again it keeps one Authorization header holding the latest token.
                request
                    .AddOrUpdateHeader("Authorization", $"Bearer {loginInfo.AccessToken}")
                    .AddOrUpdateHeader("Content-Type", "application/json")
                    .AddOrUpdateHeader("Accept", "*/*");

            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }

            return default;
        }
    }
}
