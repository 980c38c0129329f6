using System;
using System.Linq;
using Clients.Notify.Clients;
using LazyCache;
using Serilog;

// Sends each text after the phone number to that phone: SendMessage PHONE TEXT [TEXT ...]
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var client = new NotifyClient(new CachingService(), logger);

foreach (var text in args.Skip(1))
{
    var response = client.SendMessage(args[0], text);
    Console.WriteLine($"{(int) response.StatusCode} {(string.IsNullOrEmpty(response.Content) ? response.ErrorMessage : response.Content)}");
}
