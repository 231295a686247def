// Runs the cloud-state stand-in until Enter is pressed (or the process is stopped). Port: first
// argument, else 5087, the address ServiceSoapClient.ServiceAddress uses by default. Point the
// designer's sign-in at the activation stand-in with VISUAL_ACTIVATION_URL.
using CloudStateServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5087;
using var server = new CloudStateStandIn(port);
Console.WriteLine($"Cloud-state stand-in listening at {server.Address}");
Console.WriteLine($"Activation stand-in (refuses every activation) at http://127.0.0.1:{port}/Services/Auth/VisualLighting3Beta.ashx");
if (Console.IsInputRedirected)
    await Task.Delay(Timeout.Infinite);
else
    Console.ReadLine();
