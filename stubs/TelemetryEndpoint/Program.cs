// Stand-in for the telemetry web service, which can't be had here: listens on the address it is
// given, prints each message that arrives with its API key header, and answers 200.
using System;
using System.IO;
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
listener.Start();
Console.WriteLine($"Listening on {string.Join(", ", listener.Prefixes)}");

while (true)
{
    var context = listener.GetContext();
    using (var reader = new StreamReader(context.Request.InputStream))
    {
        Console.WriteLine($"{context.Request.Headers["X-Api-Key"]}: {reader.ReadToEnd()}");
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
