// Stands in for the ZenreTec platform server: starts the stand-in and feeds it actions from standard input.
using ZenreTec.Platform;

var port = 50051;
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--port")
        port = int.Parse(args[i + 1]);

var server = new PlatformServer(port, line =>
{
    Console.Out.WriteLine(line);
    Console.Out.Flush();
});
server.Start();

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};

var reading = Task.Run(() =>
{
    string line;
    while ((line = Console.In.ReadLine()) != null)
        if (line.Trim().Length > 0)
            server.SendAction(line);
});

await Task.WhenAny(reading, stopped.Task);
await server.StopAsync();
