// Stands in for the phone's launcher and its user: starts the app headless, prints each page shown and
// each dialog, and reads the user's actions from standard input (see README).
using NortaVan.Host;
using Plugin.Maui.Audio;
using Plugin.Maui.Pedometer;

HeadlessApp.Commands["steps"] = (_, n) => Pedometer.Default.Report(int.Parse(n)); // the step sensor counts N
AudioManager.Current.Playing += name => HeadlessApp.Current?.Print("sound: " + name); // the speaker plays a sound

var dataDir = Environment.GetEnvironmentVariable("NORTAVAN_DATA") is { Length: > 0 } d ? d
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "NortaVan");
using var host = HeadlessApp.Start(dataDir);
host.Settle();

while (Console.ReadLine() is { } input)
{
    var line = input.Trim();
    if (line.Length == 0) continue;
    if (host.PendingDialog != null)
    {
        host.Answers.Enqueue(line); // a dialog's answer is the next line
        host.Settle();
        continue;
    }
    var verb = line.Split(' ', 2)[0].ToLowerInvariant();
    var rest = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : "";
    try
    {
        switch (verb)
        {
            case "quit": return;
            case "tap": host.Tap(rest); break;
            case "type":
                var parts = rest.Split(' ', 2);
                host.Type(parts[0], parts.Length > 1 ? parts[1] : "");
                break;
            case "pick":
                var pick = rest.Split(' ', 2);
                host.Pick(pick[0], pick.Length > 1 ? pick[1] : "");
                break;
            case "web": host.Web(rest); break;
            case "back": host.Back().Wait(); break;
            case "show": host.Print(host.Screen()); break;
            default:
                if (HeadlessApp.Commands.TryGetValue(verb, out var command)) host.Run(() => command(host, rest));
                else
                {
                    host.Answers.Enqueue(line); // no dialog yet: kept for the next one
                    host.Print($"answer queued: {line} (commands: tap, type, pick, web, back, show, quit"
                        + string.Concat(HeadlessApp.Commands.Keys.Select(k => ", " + k)) + ")");
                }
                break;
        }
    }
    catch (Exception e)
    {
        host.Print("error: " + (e is AggregateException a ? a.InnerException!.Message : e.Message));
    }
    host.Settle();
    // the page shown again when a command changed what it shows
    var screen = host.Screen();
    lock (host.Log) if (host.Log.FindLast(l => l.StartsWith("page: ")) == screen) continue;
    host.Print(screen);
}
host.Settle();
