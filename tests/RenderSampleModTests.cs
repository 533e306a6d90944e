using System.Diagnostics;

namespace RenderSample.Tests;

// The stand-in host keeps its state in statics, so each case starts it as its own process on the
// built mod, as README's start command does, types its commands and reads what it prints.
public class RenderSampleModTests
{
    /// <summary>
    /// The test output folder, where Kiln.dll and RenderSample.dll are looked up side by side.
    /// </summary>
    private static readonly string Bin = AppContext.BaseDirectory;
    private static readonly string ModDll = Path.Combine(Bin, "RenderSample.dll");

    /// <summary>
    /// The host keeps the single argument that is not --dedicated as the mod path, so mod must be
    /// one path.
    /// </summary>
    private static string Host(string mod, bool dedicated, params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Bin, "Kiln.dll"));
        if (dedicated)
        {
            start.ArgumentList.Add("--dedicated");
        }
        start.ArgumentList.Add(mod);
        using Process host = Process.Start(start)!;
        // The trailing newline makes the last command a full line. Closing input makes the host's
        // ReadLine return null, which ends its loop without a quit command.
        host.StandardInput.Write(string.Join('\n', commands) + '\n');
        host.StandardInput.Close();
        // All output is read before WaitForExit, so the child never blocks on a full output pipe.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // A nonzero code means the host threw, for example on a number in move that double.Parse
        // rejects.
        Assert.Equal(0, host.ExitCode);
        return output;
    }

    private static string Run(params string[] commands) => Host(ModDll, false, commands);

    /// <summary>
    /// Counts lines that contain part, not occurrences: a line holding it twice counts once.
    /// </summary>
    private static int Count(string output, string part) => output.Split('\n').Count(l => l.Contains(part));

    [Fact]
    public void Load_BindsFiveChordsWithRendererAndNoneWhenDedicated()
    {
        // Six chords are pressed and only one reply says nothing is bound, so five of them are
        // bound.
        string output = Run("join", "key Ctrl+J", "key Ctrl+Shift+J", "key Ctrl+Alt+J", "key Ctrl+Alt+K", "key Ctrl+Alt+F", "key Ctrl+Q");
        Assert.Contains("log: rendersample: ready (camera found)", output);
        Assert.Equal(1, Count(output, "nothing is bound to"));

        string dedicated = Host(ModDll, true, "join", "key Ctrl+J");
        Assert.Contains("nothing to do", dedicated);
        Assert.Contains("nothing is bound to Ctrl+J", dedicated);
    }

    [Fact]
    public void Mark_DropsBelowTheHeadNumberedAndColouredInTurn_AndNeedsAWorld()
    {
        // The first Ctrl+J comes before join, while the camera is still invalid. Each waypoint
        // lands 1.6 below the pivot: 1.6 gives 0.0 and 3 gives 1.4.
        string output = Run("key Ctrl+J", "join", "move 10 1.6 -20 0", "key Ctrl+J", "move 5 3 2 90", "key Ctrl+J", "frame");
        Assert.Contains("toast Error 3s: No camera yet: join or host a world first", output);
        Assert.Contains("toast Info 2s: Waypoint 1 at (10.0, 0.0, -20.0)", output);
        Assert.Contains("toast Info 2s: Waypoint 2 at (5.0, 1.4, 2.0)", output);
        Assert.Contains("World.Circle (10.0, 0.0, -20.0) r 1.5 #FFA500C8", output);
        Assert.Contains("World.Circle (5.0, 1.4, 2.0) r 1.5 #00FFFFC8", output);
        // One circle per waypoint in the single frame, so the rejected first press added none.
        Assert.Equal(2, Count(output, "World.Circle"));
    }

    [Fact]
    public void Unmark_RemovesTheWaypointNearestTheCamera_AndNothingOnAnEmptyList()
    {
        // The camera orbits 4 m behind the head: from (0, 1.6, 7.2) Waypoint 2 is the nearer, though
        // Waypoint 1 is nearer the head at (0, 1.6, 3.2).
        string output = Run("join", "key Ctrl+J", "move 0 1.6 7 0", "key Ctrl+J", "move 0 1.6 3.2 0",
            "key Ctrl+Shift+J", "frame", "key Ctrl+Shift+J", "key Ctrl+Shift+J");
        Assert.Contains("toast Info 2s: Waypoint 2 removed", output);
        // Waypoint 2 at (0, 0.0, 7.0) is gone from the frame that follows its removal.
        Assert.DoesNotContain("World.Circle (0.0, 0.0, 7.0)", output);
        // Two presses remove waypoints 2 and 1. The third, on an empty list, prints no line with
        // removed.
        Assert.Equal(2, Count(output, "removed"));
    }

    [Fact]
    public void Toggle_HidesTheWholeOverlayAndShowsItAgain()
    {
        string output = Run("join", "key Ctrl+J", "key Ctrl+Alt+J", "frame", "key Ctrl+Alt+J", "key Ctrl+Shift+J", "frame");
        // Everything before the removal toast, which includes the frame taken while the overlay
        // was off. The part after it holds the second frame, drawn after the overlay was shown
        // again.
        string hidden = output[..output.IndexOf("Waypoint 1 removed")];
        Assert.DoesNotContain("FillRect", hidden);
        Assert.DoesNotContain("World.", hidden);
        Assert.Contains("fps", output[hidden.Length..]);
    }

    [Fact]
    public void CameraKey_LogsTheCameraAndTheFrameStats()
    {
        // Heading 90 faces +X, so the camera sits 4 m behind the pivot at x -4. The aspect is 1280
        // / 720 = 1.778. Two frames ran with one frame handler.
        string output = Run("join", "move 0 1.6 0 90", "frame", "frame", "key Ctrl+Alt+K");
        Assert.Contains("camera valid True, at (-4.0, 1.6, 0.0)", output);
        Assert.Contains("heading 90.0, pitch 0.0, fovY 70.0 deg, aspect 1.778", output);
        Assert.Contains("frames 2, handlers 1", output);
        Assert.Contains("toast Info 3s: camera (-4.0, 1.6, 0.0), heading 90", output);
    }

    [Fact]
    public void FieldOfViewKey_SaysTheReadingAndMovesThePin()
    {
        // The first press switches to horizontal, so the second frame projects the same waypoint
        // under the other reading, and its Image line differs from the first.
        string output = Run("join", "move 10 1.6 -20 0", "key Ctrl+J", "move 0 1.6 0 0", "frame", "key Ctrl+Alt+F", "frame", "key Ctrl+Alt+F");
        Assert.Contains("toast Info 3s: field of view read as horizontal", output);
        Assert.Contains("toast Info 3s: field of view read as vertical", output);
        string[] pins = output.Split('\n').Where(l => l.StartsWith("Image ")).ToArray();
        Assert.Equal(2, pins.Length);
        Assert.NotEqual(pins[0], pins[1]);
    }

    [Fact]
    public void WorldChange_DropsTheOldWaypointsAndKeepsNumbering()
    {
        // The second join bumps ClientWorldSession, and the tick clears waypoint 1, so the first
        // frame draws no circle. The next mark is numbered 2. Its distance is from (0, 1.6, 4),
        // the camera, to (0, 0, 0): about 4.3, shown as 4 m.
        string output = Run("join", "key Ctrl+J", "join", "tick", "frame", "key Ctrl+J", "frame");
        Assert.Equal(1, Count(output, "World.Circle"));
        Assert.Contains("Waypoint 2 at", output);
        Assert.Contains("\"Waypoint 2  4 m\"", output);
    }

    [Fact]
    public void Frame_DrawsTheFpsLabelAndACompassThatWraps()
    {
        // The first frame, before join, draws no compass, so two frames give two triangles. At
        // heading 350, north is 10 degrees right of centre and lands 35 px right of 640.
        string output = Run("frame", "join", "frame", "move 0 1.6 0 350", "frame");
        Assert.Contains("Text (14.0, 12.0) \"60 fps  1.7 ms\" #FFFFFFFF", output);
        Assert.Equal(2, Count(output, "Triangle"));
        Assert.Contains("Text (640.0, 23.0) \"N\" #FF0000FF", output);
        Assert.Contains("Text (675.0, 23.0) \"N\" #FF0000FF", output);
    }

    [Fact]
    public void Frame_DrawsAPinInViewAndAnEdgeArrowBehind()
    {
        // From the camera at (0, 1.6, 4), the waypoint at (10, 0, -20) is about 26.05 m away.
        // After turning to 180, the camera is at (0, 1.6, -4), about 18.9 m away, and the waypoint
        // is behind it, so an edge arrow replaces the pin.
        string output = Run("join", "move 10 1.6 -20 0", "key Ctrl+J", "move 0 1.6 0 0", "frame", "move 0 1.6 0 180", "frame");
        Assert.Contains("Image (842.2, 308.7)-(866.2, 340.7) \"waypoint.png\" #FFA500FF", output);
        Assert.Contains("Text (854.2, 302.7) \"Waypoint 1  26 m\" #FFA500FF", output);
        Assert.Contains("Arrow (26.1, 304.7) angle -3.05 #FFA500FF", output);
        Assert.Contains("Text (40.0, 306.0) \"19 m\" #FFA500FF", output);
    }

    [Fact]
    public void Frame_DrawsThePinGlyphWithoutTheImage()
    {
        // Copying the DLL alone leaves no waypoint.png in the mod's folder, so the pin is drawn as
        // a World.Marker, 2.5 above the waypoint dropped at y 0.
        string folder = Directory.CreateTempSubdirectory().FullName;
        string copy = Path.Combine(folder, "RenderSample.dll");
        File.Copy(ModDll, copy);
        string output = Host(copy, false, "join", "move 0 1.6 -10 0", "key Ctrl+J", "move 0 1.6 0 0", "frame");
        Assert.Contains("World.Marker (0.0, 2.5, -10.0) Pin #FFA500FF", output);
        Assert.DoesNotContain("Image", output);
        Directory.Delete(folder, true);
    }
}
