// Stand-in for the host's renderer (namespace Kiln): it draws no pixels; each draw call prints one line
// naming the call, its screen or world coordinates, its text and its colour.
using System.Numerics;

namespace Kiln;

public readonly record struct WorldPosition(double X, double Y, double Z)
{
    public double DistanceTo(WorldPosition other) => Minus(other).Length();

    public override string ToString() => $"({X:F1}, {Y:F1}, {Z:F1})";

    internal Vector3 Minus(WorldPosition other) => new((float)(X - other.X), (float)(Y - other.Y), (float)(Z - other.Z));
}

public readonly record struct Color(int R, int G, int B, int A = 255)
{
    public static readonly Color White = new(255, 255, 255), Gray = new(128, 128, 128), Red = new(255, 0, 0),
        Orange = new(255, 165, 0), Cyan = new(0, 255, 255), Green = new(0, 255, 0), Yellow = new(255, 255, 0);

    public Color WithAlpha(int a) => this with { A = a };

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
}

public enum TextAlign { Left, Center }

public enum TextStyle { AntiAlias, Shadow }

public enum MarkerShape { Pin }

// Heading in degrees, 0 north (-Z), 90 east (+X); pitch in degrees, up positive; the camera orbits
// Distance metres behind the pivot, the character's head, along the view.
public sealed record RenderCamera
{
    public bool Valid { get; init; }
    public WorldPosition Pivot { get; init; }
    public double Heading { get; init; }
    public double Pitch { get; init; }
    public double Distance { get; } = 4;
    public float FovY { get; } = 70 * float.Pi / 180;
    public float Aspect { get; } = (float)Render.ScreenWidth / Render.ScreenHeight;
    public float Near { get; } = 0.1f;
    public float Far { get; } = 2000;
    internal long ChangedAt { get; init; } = Environment.TickCount64;
    public long AgeMs => Environment.TickCount64 - ChangedAt;

    public Quaternion Rotation => Quaternion.CreateFromYawPitchRoll(-(float)Heading * float.Pi / 180, (float)Pitch * float.Pi / 180, 0);

    public WorldPosition Position
    {
        get
        {
            Vector3 back = Vector3.Transform(Vector3.UnitZ, Rotation) * (float)Distance;
            return new(Pivot.X + back.X, Pivot.Y + back.Y, Pivot.Z + back.Z);
        }
    }
}

public sealed record RenderStats(long Frames, int Handlers, double LastFrameMs, double MaxFrameMs);

public static class Render
{
    internal const int ScreenWidth = 1280, ScreenHeight = 720;
    public static bool Available { get; internal set; } = true;
    public static bool CameraAvailable => Available;
    public static bool FieldOfViewIsHorizontal { get; set; }
    public static RenderCamera Camera { get; internal set; } = new();
    public static RenderStats Stats { get; internal set; } = new(0, 0, 0, 0);
}

public sealed record RenderFrameEvent(float DeltaSeconds, float Fps, float Scale, int Width, int Height, RenderCamera Camera)
{
    public RenderDraw Draw { get; } = new();
    public RenderWorld World { get; } = new(Camera, Width, Height);
}

public sealed class RenderDraw
{
    internal static void Print(string call, string at, Color color, string? text = null) =>
        Console.WriteLine(text is null ? $"{call} {at} {color}" : $"{call} {at} \"{text}\" {color}");

    private static string At(params Vector2[] points) => string.Join("-", points.Select(p => $"({p.X:F1}, {p.Y:F1})"));

    public void FillRect(float x0, float y0, float x1, float y1, Color color, float radius) => Print("FillRect", At(new(x0, y0), new(x1, y1)), color);

    public void Text(float x, float y, string text, Color color, float size, TextAlign align, TextStyle style, bool middle) => Print("Text", At(new Vector2(x, y)), color, text);

    public void Line(float x0, float y0, float x1, float y1, Color color, float width) => Print("Line", At(new(x0, y0), new(x1, y1)), color);

    public void Triangle(Vector2 a, Vector2 b, Vector2 c, Color color, float width) => Print("Triangle", At(a, b, c), color);

    public void Image(UiImage image, float x0, float y0, float x1, float y1, Color tint) => Print("Image", At(new(x0, y0), new(x1, y1)), tint, Path.GetFileName(image.Path));

    public void Arrow(Vector2 at, float angle, float size, Color color) => Print("Arrow", $"{At(at)} angle {angle:F2}", color);
}

public sealed class RenderWorld(RenderCamera camera, int screenWidth, int screenHeight)
{
    public double DistanceTo(WorldPosition at) => at.DistanceTo(camera.Position);

    public void Circle(WorldPosition at, double radius, Color color, float width) => RenderDraw.Print("World.Circle", $"{at} r {radius:F1}", color);

    public void Line(WorldPosition from, WorldPosition to, Color color, float width) => RenderDraw.Print("World.Line", $"{from}-{to}", color);

    public void Marker(WorldPosition at, Color color, float size, MarkerShape shape, bool anchored) => RenderDraw.Print("World.Marker", $"{at} {shape}", color);

    // The point in view space: x right, y up, -z ahead.
    private Vector3 View(WorldPosition at) => Vector3.Transform(at.Minus(camera.Position), Quaternion.Inverse(camera.Rotation));

    public bool ToScreen(WorldPosition at, out Vector2 screen)
    {
        Vector3 v = View(at);
        float depth = -v.Z;
        float tanY = MathF.Tan(camera.FovY / 2) / (Render.FieldOfViewIsHorizontal ? camera.Aspect : 1);
        screen = new(screenWidth / 2f * (1 + v.X / (depth * tanY * camera.Aspect)), screenHeight / 2f * (1 - v.Y / (depth * tanY)));
        return depth > camera.Near;
    }

    // The direction on screen is that of the view-space x and y, whether the point is ahead or behind.
    public void ToScreenClamped(WorldPosition at, float margin, out Vector2 edge, out float angle)
    {
        Vector3 v = View(at);
        angle = MathF.Atan2(-v.Y, v.X);
        Vector2 direction = new(MathF.Cos(angle), MathF.Sin(angle));
        float reach = MathF.Min((screenWidth / 2f - margin) / MathF.Abs(direction.X), (screenHeight / 2f - margin) / MathF.Abs(direction.Y));
        edge = new Vector2(screenWidth / 2f, screenHeight / 2f) + direction * reach;
    }
}
