using System;
using CECallbacks;
using CECommon;
using CECommon.Structures;

// Usage: dotnet run --project example -- <callback address> <process id> <ZoneMap|Results|Failed>
Global.PortalBaseUrl = new Uri("https://portal.example.com/");
Global.ApiBaseUrl = new Uri("https://api.example.com/");

new CallBackHandler().SendProcessNotification(new Uri(args[0]), int.Parse(args[1]), Enum.Parse<CallbackStates>(args[2]), new ConsoleProgress());

/// <summary>
/// Writes each message as it is reported; Progress&lt;T&gt; would post it to the thread pool.
/// </summary>
class ConsoleProgress : IProgress<ProgressMessage>
{
    public void Report(ProgressMessage value)
    {
        Console.WriteLine($"{value.Type} {value.ProcessId} {value.Message}");
    }
}
