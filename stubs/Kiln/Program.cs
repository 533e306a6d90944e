// Stand-in for the host program (the game): loads the mod DLL named on the command line, creates each
// Mod in it and calls OnLoad, then takes typed commands from standard input, one a line.
// Usage: Kiln [--dedicated] PATH/TO/MOD.dll
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Kiln;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Render.Available = !args.Contains("--dedicated");
string path = Path.GetFullPath(args.Single(a => a != "--dedicated"));
foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
{
    var mod = (Mod)Activator.CreateInstance(type)!;
    mod.Context = new ModContext(new ModInfo(Path.GetDirectoryName(path)!));
    mod.OnLoad();
}

string? line;
while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    double N(int i) => double.Parse(w[i]);
    switch (w.FirstOrDefault())
    {
        case null:
            break;
        case "join":
            Client.ClientWorldSession++;
            Render.Camera = new RenderCamera { Valid = true, Pivot = new(0, 1.6, 0) };
            break;
        case "move" when w.Length is 5 or 6:
            Render.Camera = Render.Camera with
            {
                Pivot = new(N(1), N(2), N(3)), Heading = N(4), Pitch = w.Length == 6 ? N(5) : 0, ChangedAt = Environment.TickCount64,
            };
            break;
        case "key" when w.Length == 2:
            if (!KeyBindings.Press(w[1]))
            {
                Console.WriteLine($"nothing is bound to {w[1]}");
            }
            break;
        case "tick":
            Client.RaiseTick();
            break;
        case "frame" when w.Length <= 2:
            Frame(w.Length == 2 ? float.Parse(w[1]) : 1000f / 60);
            break;
        default:
            Console.WriteLine($"unknown command: {line}");
            break;
    }
}

// One frame at 1280 x 720, scale 1, with the time its handlers take measured into Render.Stats.
static void Frame(float ms)
{
    var frame = new RenderFrameEvent(ms / 1000, 1000 / ms, 1, Render.ScreenWidth, Render.ScreenHeight, Render.Camera);
    List<Action<RenderFrameEvent>> handlers = Events.Of<RenderFrameEvent>();
    long start = Stopwatch.GetTimestamp();
    handlers.ForEach(h => h(frame));
    double spent = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    Render.Stats = new(Render.Stats.Frames + 1, handlers.Count, spent, Math.Max(Render.Stats.MaxFrameMs, spent));
}
