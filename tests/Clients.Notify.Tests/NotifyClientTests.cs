/*
 * Tests the Notify login, signing and message-sending clients against a local server built by
 * NotifyApiStub. Before each test, InitializeAsync starts a fresh server, stores its address in
 * the two environment variables and drops any cached token; DisposeAsync stops the server
 * afterwards. Tests that need a failing endpoint reset one address with PointAt before they
 * construct their clients. Logging goes to an in-memory sink, so tests can assert on what was
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using Clients.Notify.Authentication;
using Clients.Notify.Clients;
using Clients.Notify.Models;
using LazyCache;
using Microsoft.AspNetCore.Builder;
using RestSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Clients.Notify.Tests
{
    /// <summary>
    /// Runs the jobs against the stand-in servers. The tests share process-wide settings and one
    /// default cache, so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class NotifyClientTests : IAsyncLifetime
    {
        /// <summary>
        /// Cache key under which the login response is stored; CachedToken reads it directly and
        /// tests seed it.
        /// </summary>
        private const string TokenCacheKey = "notify-selvetec-token";
        private const string Unreachable = "http://127.0.0.1:1";

        private readonly IAppCache _appCache = new CachingService();
        private readonly LogSink _logSink = new LogSink();
        private readonly ILogger _logger;
        private WebApplication _stub;

        public NotifyClientTests()
        {
            _logger = new LoggerConfiguration().WriteTo.Sink(_logSink).CreateLogger();
        }

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS choose a free port; the bound address is read back from Urls only
            // after StartAsync.
            _stub = NotifyApiStub.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _stub.StartAsync();
            PointAt(_stub.Urls.First(), _stub.Urls.First());
            // Every server instance issues and accepts only its own tokens, so a token cached
            // during an earlier test would be rejected by this server.
            _appCache.Remove(TokenCacheKey);
        }

        public async Task DisposeAsync()
        {
            // Stops the server, so the next test gets a new one with an empty token set.
            await _stub.DisposeAsync();
        }

        [Fact]
        public void SendMessage_SendsAndReusesTheCachedToken()
        {
            var client = new NotifyClient(_appCache, _logger);

            var first = client.SendMessage("+15550100", "Hello");
            // Read between the two sends, so the later comparison shows the second send did not
            // replace the token.
            var token = CachedToken();
            var second = client.SendMessage("+15550100", "Again");

            Assert.Equal(HttpStatusCode.Created, first.StatusCode);
            Assert.Contains("\"recipient_phone\":\"+15550100\"", first.Content);
            Assert.Contains("\"message_text\":\"Hello\"", first.Content);
            Assert.Equal(HttpStatusCode.Created, second.StatusCode);
            Assert.NotNull(token);
            Assert.Equal(token, CachedToken());
        }

        [Fact]
        public void Login_CachesTheTokenUntilCleared()
        {
            var loginClient = new LoginClient(_appCache, _logger);

            var first = loginClient.Login();
            var second = loginClient.Login();
            loginClient.ClearTokenFromCache();
            var third = loginClient.Login();

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.False(string.IsNullOrEmpty(first.Data.AccessToken));
            Assert.Equal(first.Data.AccessToken, second.Data.AccessToken);
            Assert.NotEqual(first.Data.AccessToken, third.Data.AccessToken);
        }

        [Fact]
        public async Task Authenticate_SignsTheRequest()
        {
            var loginClient = new LoginClient(_appCache, _logger);
            var request = new RestRequest();

            await new Authenticator(loginClient, _logger).Authenticate(new RestClient(), request);

            // Login here returns the cached response, so this is the same token the authenticator
            // used.
            Assert.Equal($"Bearer {loginClient.Login().Data.AccessToken}", Header(request, "Authorization"));
            Assert.Equal("application/json", Header(request, "Content-Type"));
            Assert.Equal("*/*", Header(request, "Accept"));
        }

        [Fact]
        public void SendMessage_RetriesOnceWithAFreshTokenAfter401()
        {
            // The server never issued "stale", so the first send gets 401; the test then expects
            // 201 and a different cached token.
            _appCache.Add(TokenCacheKey, new RestResponse<LoginResponse>
            {
                StatusCode = HttpStatusCode.OK,
                ResponseStatus = ResponseStatus.Completed,
                Data = new LoginResponse { AccessToken = "stale" }
            });

            var response = new NotifyClient(_appCache, _logger).SendMessage("+15550100", "Hello");

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.NotEqual("stale", CachedToken());
        }

        [Fact]
        public async Task FailedLogin_IsNotCachedIsLoggedAndLeavesTheRequestUnsigned()
        {
            // Only the token endpoint fails; the API address still points at the running server.
            PointAt(Unreachable, _stub.Urls.First());
            var loginClient = new LoginClient(_appCache, _logger);
            var request = new RestRequest();

            var response = loginClient.Login();
            await new Authenticator(loginClient, _logger).Authenticate(new RestClient(), request);

            Assert.False(response.IsSuccessful);
            // Get returns null for a missing key, which shows the failed response was not kept.
            Assert.Null(_appCache.Get<RestResponse<LoginResponse>>(TokenCacheKey));
            Assert.Contains(_logSink.Events, e => e.Exception is AuthenticationException);
            Assert.Null(Header(request, "Authorization"));
        }

        [Fact]
        public void SendMessage_ToAnUnreachableServer_ReturnsTheErrorInsteadOfThrowing()
        {
            // Login succeeds, but nothing is expected to answer at the API address.
            PointAt(_stub.Urls.First(), Unreachable);

            var response = new NotifyClient(_appCache, _logger).SendMessage("+15550100", "Hello");

            Assert.Equal(ResponseStatus.Error, response.ResponseStatus);
            Assert.NotNull(response.ErrorException);
        }

        private static void PointAt(string authUrl, string apiUrl)
        {
            Environment.SetEnvironmentVariable("NOTIFY_AUTH_URL", authUrl);
            Environment.SetEnvironmentVariable("NOTIFY_API_URL", apiUrl);
        }

        private string CachedToken()
        {
            // Null when the key is absent or the cached response has no data.
            return _appCache.Get<RestResponse<LoginResponse>>(TokenCacheKey)?.Data?.AccessToken;
        }

        private static string Header(RestRequest request, string name)
        {
            // Null when the request has no header with that name, as checked after a failed login.
            return request.Parameters.FirstOrDefault(p => p.Type == ParameterType.HttpHeader && p.Name == name)?.Value as string;
        }

        /// <summary>
        /// Keeps every emitted event in memory so tests can check logged exceptions.
        /// </summary>
        private class LogSink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent)
            {
                Events.Add(logEvent);
            }
        }
    }
}
