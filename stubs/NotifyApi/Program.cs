// Stand-in for the token server and the messages service, which can't be reached from here. It serves
// both on one address: POST /oauth/token issues random bearer tokens for client credentials, and
// POST /api/v1/messages accepts a text message signed with one of them.
using System.Collections.Concurrent;
using System.Security.Cryptography;

NotifyApiStub.Build(args).Run();

public static class NotifyApiStub
{
    /// <summary>
    /// Builds the stub from its command-line args (such as --urls); the caller starts it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var tokens = new ConcurrentDictionary<string, bool>();
        var messageCount = 0;

        app.MapPost("/oauth/token", (Dictionary<string, string?> body) =>
        {
            if (body.GetValueOrDefault("grant_type") != "client_credentials"
                || string.IsNullOrEmpty(body.GetValueOrDefault("client_id"))
                || string.IsNullOrEmpty(body.GetValueOrDefault("client_secret")))
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = true;
            return Results.Json(new { access_token = token, token_type = "Bearer" });
        });

        app.MapPost("/api/v1/messages", (HttpRequest request, Dictionary<string, string?> body) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !tokens.ContainsKey(authorization["Bearer ".Length..]))
            {
                return Results.Unauthorized();
            }

            foreach (var field in new[] { "recipient_phone", "message_text" })
            {
                if (string.IsNullOrEmpty(body.GetValueOrDefault(field)))
                {
                    return Results.BadRequest(new { error = $"{field} is required" });
                }
            }

            var id = Interlocked.Increment(ref messageCount);
            var phone = body["recipient_phone"];
            var text = body["message_text"];
            Console.WriteLine($"Message {id} to {phone}: {text}");
            return Results.Json(new { id, recipient_phone = phone, message_text = text }, statusCode: 201);
        });

        return app;
    }
}
