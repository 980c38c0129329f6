/*
 * These are Newtonsoft.Json models for the token request, the token response and the message body.
 * Their JsonProperty attributes map the C# property names to the snake_case field names the
 * services exchange.
 */
using Newtonsoft.Json;

namespace Clients.Notify.Models
{
    public class LoginResponse
    {
        /// <summary>
        /// Authenticator and LoginClient both treat a null or whitespace value here as a failed
        /// login.
        /// </summary>
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }

    public class LoginBody
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }

        [JsonProperty("audience")]
        public string Audience { get; set; }

        [JsonProperty("grant_type")]
        public string GrantType { get; set; }
    }

    public class MessagesBody
    {
        [JsonProperty("message_text")]
        public string MessageText { get; set; }

        [JsonProperty("recipient_phone")]
        public string RecipientPhone { get; set; }
    }
}
