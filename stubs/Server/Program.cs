// Stand-in for the LORRERA backend (not available here): `dotnet run --project stubs/Server` starts it on
// 127.0.0.1:<LORRERA_API_PORT or 5080>; an optional first argument names another seed file. All the work is
// done by LorreraBackendStub.LorreraServer (LorreraServer.cs) and Backend (Backend.cs).
using LorreraBackendStub;

var port = int.TryParse(Environment.GetEnvironmentVariable("LORRERA_API_PORT"), out var p) ? p : 5080;
var app = LorreraServer.Build(port, args.Length > 0 ? args[0] : null);
Console.WriteLine($"LORRERA backend stand-in on http://127.0.0.1:{port}/ (POST /api, /hml/api, /ticket, /hml/ticket; GET /files/...)");
app.Run();
