// Stand-in for the host program's mod API (namespace Kiln), holding only what RenderSampleMod calls:
// the log and toasts write a line to standard output; Program.cs presses the keys and raises the events.
namespace Kiln;

public sealed record ModInfo(string Directory);

public sealed record ModContext(ModInfo Info);

public abstract class Mod
{
    public ModContext Context { get; internal set; } = null!;

    public virtual void OnLoad() { }
}

public static class Log
{
    public static void Info(string text) => Console.WriteLine("log: " + text);
}

public enum ToastKind { Info, Error }

public static class Hud
{
    public static void Toast(string text, ToastKind kind = ToastKind.Info, float seconds = 3) =>
        Console.WriteLine($"toast {kind} {seconds}s: {text}");
}

public sealed record UiImage(string Path);

public static class Ui
{
    public static UiImage? LoadImage(string path) => File.Exists(path) ? new UiImage(path) : null;
}

public readonly struct TickInfo;

public delegate void TickHandler(in TickInfo e);

public static class Client
{
    public static event TickHandler? Tick;

    public static uint ClientWorldSession { get; internal set; }

    internal static void RaiseTick() => Tick?.Invoke(new TickInfo());
}

public static class Events
{
    private static readonly List<Delegate> Handlers = [];

    public static void On<T>(Action<T> handler) => Handlers.Add(handler);

    internal static List<Action<T>> Of<T>() => Handlers.OfType<Action<T>>().ToList();
}

public static class KeyBindings
{
    private static readonly Dictionary<string, Action> Actions = [];

    public static void Register(string id, string chord, Action action, string description) => Actions[chord] = action;

    internal static bool Press(string chord)
    {
        if (!Actions.TryGetValue(chord, out Action? action))
        {
            return false;
        }
        action();
        return true;
    }
}
