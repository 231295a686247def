// Runs the cloud-state stand-in until Enter is pressed (or the process is stopped). Port: first
// argument, else 5087, the address ServiceSoapClient.ServiceAddress uses by default.
using CloudStateServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5087;
using var server = new CloudStateStandIn(port);
Console.WriteLine($"Cloud-state stand-in listening at {server.Address}");
if (Console.IsInputRedirected)
    await Task.Delay(Timeout.Infinite);
else
    Console.ReadLine();
