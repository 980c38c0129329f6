/*
 * Contract for sending one text message to a phone number and returning the HTTP response.
 */
using RestSharp;

namespace Clients.Notify.Interfaces
{
    public interface INotifyClient
    {
        RestResponse SendMessage(string recipientPhone, string messageText);
    }
}
