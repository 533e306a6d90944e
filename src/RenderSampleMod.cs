using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Kiln;

namespace RenderSample;

public sealed class RenderSampleMod : Mod
{
    private static readonly Color[] Palette = [Color.Orange, Color.Cyan, Color.Green, Color.Yellow, new Color(230, 120, 230)];

    // World state changes on the tick thread and is read back by the frame handler on the render
    // thread; an immutable snapshot passed through a volatile field is safe without locking, at the
    // cost of a tick ago staleness that nothing here can tell apart from current.
    private sealed record Waypoint(string Name, WorldPosition At, Color Color);
    private sealed record WaypointsState(uint Session, ImmutableArray<Waypoint> Points);
    private WaypointsState _waypoints = new(0, ImmutableArray<Waypoint>.Empty);

    // A flag rather than unwiring the frame event: hiding makes the frame handler return right
    // after a couple of reads.
    private volatile bool _visible = true;
    private UiImage? _pin;
    /// <summary>
    /// Numbering keeps counting across worlds, since only the waypoint list is reset.
    /// </summary>
    private int _next = 1;
    private float _frameMs;

    public override void OnLoad()
    {
        // With no renderer, nothing below is wired, so no hotkeys or tick handler exist on such
        // hosts.
        if (!Render.Available)
        {
            Log.Info("rendersample: no overlay here (dedicated server or no kiln.render): nothing to do");
            return;
        }
        // The image may not load, so the frame handler must cope with _pin being null.
        _pin = Ui.LoadImage(Path.Combine(Context.Info.Directory, "waypoint.png"));
        Client.Tick += OnTick;
        Events.On<RenderFrameEvent>(OnFrame);
        KeyBindings.Register("rendersample.mark", "Ctrl+J", () => Mark(), "Drop a waypoint where the character stands");
        KeyBindings.Register("rendersample.unmark", "Ctrl+Shift+J", () => Unmark(), "Remove the nearest waypoint");
        // The toggle only flips the flag and touches no state; waypoints keep being added and
        // reset while hidden.
        KeyBindings.Register("rendersample.toggle", "Ctrl+Alt+J", () => _visible = !_visible, "Show or hide the render sample");
        KeyBindings.Register("rendersample.camera", "Ctrl+Alt+K", () => LogCamera(), "Write the camera to the log");
        KeyBindings.Register("rendersample.fov", "Ctrl+Alt+F", () =>
        {
            Render.FieldOfViewIsHorizontal = !Render.FieldOfViewIsHorizontal;
            Hud.Toast("field of view read as " + (Render.FieldOfViewIsHorizontal ? "horizontal" : "vertical"));
        }, "Projection test: field of view horizontal / vertical");
        Log.Info("rendersample: ready (camera " + (Render.CameraAvailable ? "found" : "not found on this build: no waypoints") +
            "); Ctrl+J drops a waypoint, Ctrl+Shift+J removes the nearest, Ctrl+Alt+J hides all");
    }

    private void OnTick(in TickInfo e) => CheckSession();

    // Waypoints are world-scoped: without this, opening another level would draw the first one's
    // markers at coordinates that mean something else there.
    private WaypointsState CheckSession()
    {
        uint session = Client.ClientWorldSession;
        // Read and write are not one atomic step, so a hotkey on another thread can replace the
        // state between them; the reset itself leaves an empty list either way.
        WaypointsState state = Volatile.Read(ref _waypoints);
        if (state.Session != session)
        {
            state = new WaypointsState(session, ImmutableArray<Waypoint>.Empty);
            Volatile.Write(ref _waypoints, state);
        }
        return state;
    }

    private void Mark()
    {
        WaypointsState state = CheckSession();
        RenderCamera camera = Render.Camera;
        if (!camera.Valid)
        {
            Hud.Toast("No camera yet: join or host a world first", ToastKind.Error);
            return;
        }
        // The waypoint goes where the character stands, not where the camera orbits to: a pin dropped
        // at the camera would sit a few metres off the spot, and behind a wall once the camera
        // swings around.
        var mark = new Waypoint($"Waypoint {_next}", camera.Pivot with { Y = camera.Pivot.Y - 1.6 }, Palette[(_next - 1) % Palette.Length]);
        _next++;
        // Publishing a whole new record means readers see either the old list or the new one,
        // never a partly updated array.
        Volatile.Write(ref _waypoints, state with { Points = state.Points.Add(mark) });
        Hud.Toast($"{mark.Name} at {mark.At}", ToastKind.Info, 2);
        Log.Info($"rendersample: {mark.Name} at {mark.At} (camera {camera.Position}, heading {camera.Heading:F0})");
    }

    private void Unmark()
    {
        WaypointsState state = CheckSession();
        RenderCamera camera = Render.Camera;
        // Checking for an empty list first also keeps MinBy from running on an empty sequence,
        // where it would return null.
        if (state.Points.IsEmpty)
        {
            return;
        }
        // Nearest to the camera rather than to the pin, so the right key works from wherever you
        // stand and you don't need to be looking at the pin.
        Waypoint nearest = state.Points.MinBy(p => p.At.DistanceTo(camera.Position));
        // ImmutableArray.Remove drops the first element equal to nearest; records compare by
        // value, so an identical earlier pin would be removed instead, which leaves the same
        // visible result.
        Volatile.Write(ref _waypoints, state with { Points = state.Points.Remove(nearest) });
        Hud.Toast(nearest.Name + " removed", default, 2);
    }

    private void LogCamera()
    {
        RenderCamera c = Render.Camera;
        RenderStats s = Render.Stats;
        Log.Info(
            $"rendersample: camera valid {c.Valid}, at {c.Position}, " +
            $"rotation ({c.Rotation.X:F4}, {c.Rotation.Y:F4}, {c.Rotation.Z:F4}, {c.Rotation.W:F4}), " +
            $"heading {c.Heading:F1}, pitch {c.Pitch:F1}, fovY {c.FovY * 180 / float.Pi:F1} deg, aspect {c.Aspect:F3}, " +
            $"near {c.Near:G3}, far {c.Far:G4}, distance {c.Distance:F2}, age {c.AgeMs} ms; " +
            $"frames {s.Frames}, handlers {s.Handlers}, last {s.LastFrameMs:F3} ms, max {s.MaxFrameMs:F3} ms");
        Hud.Toast($"camera {c.Position}, heading {c.Heading:F0}", default, 3);
    }

    private void OnFrame(RenderFrameEvent e)
    {
        // The snapshot is read once, so the whole frame draws from one consistent list even if a
        // tick swaps the field mid-draw.
        WaypointsState state = Volatile.Read(ref _waypoints);
        if (!_visible)
        {
            return;
        }

        // Exponential smoothing with weight 0.1, so a single slow frame shifts the shown time by
        // only a tenth of its excess: at 16 ms average, one 66 ms frame reads 21 ms.
        _frameMs += (e.DeltaSeconds * 1000 - _frameMs) * 0.1f;
        float s = e.Scale;
        // A dark strip so the label reads against bright scenery, sized by the interface scale.
        e.Draw.FillRect(8 * s, 8 * s, 150 * s, 30 * s, new Color(0, 0, 0, 110), 4 * s);
        e.Draw.Text(14 * s, 12 * s, $"{e.Fps:F0} fps  {_frameMs:F1} ms", Color.White, 0, TextAlign.Left, TextStyle.AntiAlias, false);

        if (!e.Camera.Valid)
        {
            return;
        }

        Compass(e);

        // The snapshot can still belong to the previous world until the next tick resets it;
        // skipping it here keeps old markers from flashing in the new world for a frame.
        if (state.Session == Client.ClientWorldSession)
        {
            Waypoints(e, state.Points);
        }
    }

    // A compass across the top: heading 0 is north, 90 east, 180 south, 270 west. Each tick label
    // is placed by how far off the current heading it is, so it slides along with a turn and the
    // labels wrap cleanly at 359/0. Anything beyond 60 degrees either way is clipped.
    private static void Compass(RenderFrameEvent e)
    {
        float s = e.Scale;
        float width = 420 * s;
        float height = 26 * s;
        float cx = e.Width / 2f;
        float y = 10 * s;
        e.Draw.FillRect(cx - width / 2, y, cx + width / 2, y + height, new Color(0, 0, 0, 120), 4 * s);
        double heading = e.Camera.Heading;
        for (int deg = 0; deg < 360; deg += 15)
        {
            // Wraps the offset into -180..180 so the nearer way round wins: at heading 350 the N
            // tick (deg 0) gives (0-350+540)%360-180 = 10, ten degrees right of centre, not 350
            // left.
            double diff = (deg - heading + 540) % 360 - 180;
            if (Math.Abs(diff) > 60)
            {
                continue;
            }
            // The tape spans 120 degrees across its full width, so the 60-degree clip lands
            // exactly on its edges: diff 60 puts a tick at cx + width/2.
            float x = cx + (float)(diff / 120) * width;
            string? text = deg switch
            {
                0 => "N",
                90 => "E",
                180 => "S",
                270 => "W",
                _ => null,
            };
            if (text is null)
            {
                e.Draw.Line(x, y + height * 0.6f, x, y + height - 3 * s, Color.Gray, 1.5f * s);
            }
            else
            {
                // Only the cardinal points get letters, with north in red; the other 15-degree
                // ticks are short lines in the lower part of the tape.
                e.Draw.Text(x, y + height / 2, text, deg == 0 ? Color.Red : Color.White, 18 * s, TextAlign.Center, TextStyle.AntiAlias, true);
            }
        }
        // A pointer under the tape so the reading has somewhere to come from.
        e.Draw.Triangle(new Vector2(cx - 5 * s, y + height + 6 * s), new Vector2(cx + 5 * s, y + height + 6 * s), new Vector2(cx, y + height), Color.Orange, 1.5f * s);
    }

    private void Waypoints(RenderFrameEvent e, ImmutableArray<Waypoint> points)
    {
        float s = e.Scale;
        foreach (Waypoint w in points)
        {
            double distance = e.World.DistanceTo(w.At);
            e.World.Circle(w.At, 1.5, w.Color.WithAlpha(200), 2 * s);
            WorldPosition top = w.At with { Y = w.At.Y + 2.5 };
            e.World.Line(w.At, top, w.Color.WithAlpha(160), 2 * s);

            // ToScreen can succeed for points projected outside the viewport, so the bounds are
            // checked as well before a pin is drawn at p.
            if (e.World.ToScreen(top, out Vector2 p) && p.X >= 0 && p.X <= e.Width && p.Y >= 0 && p.Y <= e.Height)
            {
                if (_pin is UiImage pin)
                {
                    float sz = 24 * s;
                    float h = 32 * s;
                    // The image is tinted with the waypoint colour and placed with its bottom
                    // centre on the projected point, so its tip marks the spot.
                    e.Draw.Image(pin, p.X - sz / 2, p.Y - h, p.X + sz / 2, p.Y, w.Color);
                }
                else
                {
                    // No usable picture: the built-in pin glyph, drawn up from its anchor so the
                    // point still lands on the spot rather than floating above it.
                    e.World.Marker(top, w.Color, 8f, MarkerShape.Pin, true);
                }
                e.Draw.Text(p.X, p.Y - 38 * s, $"{w.Name}  {distance:F0} m", w.Color, 0, TextAlign.Center, TextStyle.Shadow, true);
            }
            else
            {
                // Behind the camera or off the edge of the screen: say which way to look rather than
                // leaving a waypoint that has simply vanished.
                e.World.ToScreenClamped(top, 40 * s, out Vector2 edge, out float angle);
                // The arrow starts 14 units further along the angle than the clamped point, so it
                // sits clear of the distance text drawn at edge.
                Vector2 back = edge + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 14 * s;
                e.Draw.Arrow(back, angle, 16 * s, w.Color);
                e.Draw.Text(edge.X, edge.Y, $"{distance:F0} m", w.Color, 0, TextAlign.Center, TextStyle.Shadow, true);
            }
        }
    }
}
