// The console stand-in for the phone: starts the app, prints the current tab and takes typed commands.
using FiyatPano.Host;

var phone = new Phone(args.Length > 0 ? args[0] : "fiyatpano.prefs");
Console.WriteLine("Commands: t N (tab N), N [value] (use control <N>: type, pick item, set date dd.MM.yyyy, flip, tap, pull), g (show again), q (quit)");
Thread.Sleep(1500);
Console.Write(phone.Render());
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "q")
{
    try
    {
        if (line.Trim() != "g" && line.Trim() != "")
            phone.Do(line);
    }
    catch (Exception e)
    {
        Console.WriteLine($"! {e.Message}");
    }
    Thread.Sleep(500);
    Console.Write(phone.Render());
}
