/*
 * STAND-IN runner: starts the refusing licence server on 127.0.0.1 (port from the first argument,
 * default 8787) until Enter, or, with its input closed (as & in a script leaves it), until it is killed.
 *   dotnet run --project stubs/licence-server -- 8787 &
 *   UVG_LICENSE_SERVER=http://127.0.0.1:8787 dotnet SolneRel.Pro.App/bin/Debug/net10.0/SolneRel.Pro.App.dll
 */
using SolneRel.Stubs;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8787;
using var server = RefusingLicenseServer.Start(port);
Console.WriteLine($"Refusing licence server (stand-in) on {server.BaseUrl}; press Enter to stop.");
if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite);
