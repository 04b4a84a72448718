// Starts the calendar web API stand-in: CalendarServer DATA.json [PORT] (default 5087).
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: CalendarServer DATA.json [PORT]");
    return 2;
}
using var server = new CalendarServer.CalendarServer(args[0], args.Length == 2 ? int.Parse(args[1]) : 5087);
Console.WriteLine($"Graph: {server.BaseAddress}v1.0/  Google Calendar: {server.BaseAddress}calendar/v3/  (Ctrl+C stops)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
