// Starts the SQL Server stand-in: dotnet SqlServer.dll PORT FILE
using FiyatPano.SqlServer;

var server = new TdsServer(int.Parse(args[0]), args[1]);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}, serving {args[1]}");
Thread.Sleep(Timeout.Infinite);
