using System;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.General.Extensions
{
    /// <summary>
    /// Synchronous RestClient calls that log unsuccessful responses, optionally served from a cache.
    /// </summary>
    public static class RestClientExtensions
    {
        /// <summary>
        /// Runs the request; a response that did not succeed is logged and returned as it came.
        /// </summary>
        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger)
        {
            return LogFailure(client.Execute(request), request, logger);
        }

        /// <summary>
        /// Returns the response cached under cacheKey, or runs the request and caches its response,
        /// good or bad, until expiration from now.
        /// </summary>
        public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request, ILogger logger,
            IAppCache appCache, TimeSpan expiration, string cacheKey)
        {
            return appCache.GetOrAdd(cacheKey, () => LogFailure(client.Execute<T>(request), request, logger),
                DateTimeOffset.Now.Add(expiration));
        }

        private static TResponse LogFailure<TResponse>(TResponse response, RestRequest request, ILogger logger)
            where TResponse : RestResponse
        {
            if (!response.IsSuccessful)
            {
                logger.Error(response.ErrorException, "{Method} {Resource} failed with status {StatusCode}: {Error}",
                    request.Method, request.Resource, response.StatusCode, response.ErrorMessage ?? response.Content);
            }

            return response;
        }
    }
}
