// Stand-in for the caller's endpoint that receives callbacks: prints each request's body and answers 200.
using System;
using System.IO;
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
listener.Start();
Console.WriteLine("Listening");
while (true)
{
    var context = listener.GetContext();
    using (var reader = new StreamReader(context.Request.InputStream))
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.ContentType} {reader.ReadToEnd()}");
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
