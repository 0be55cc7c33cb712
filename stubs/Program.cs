// The stand-ins of the outside world, started together: the PLC memory (127.0.0.1:6000), the
// RCS and WMS/MES web APIs (http://127.0.0.1:9003) and SQL Server (127.0.0.1:1433).
// The first argument is the program's SQLite file (default wcs.db in the current folder).
using Stubs;

var database = args.Length > 0 ? args[0] : "wcs.db";
new PlcMemoryServer(6000).Start();
new TdsServer(1433, database).Start();
var web = await StandIns.StartWebAsync("http://127.0.0.1:9003");
Console.WriteLine($"Stand-ins: PLC memory on 127.0.0.1:6000; RCS and WMS/MES on {web.Urls.First()}; SQL Server on 127.0.0.1:1433 with {Path.GetFullPath(database)}");
await web.WaitForShutdownAsync();
