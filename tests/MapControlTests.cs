/*
 * Shows a MapNavigator holding an area selector and a CAD model outline in an 800 by 600 headless
 * window, then drives it with mouse, wheel and keyboard input. Geographic points are mapped to
 * screen pixels by the same tile-space conversion the map uses, relative to the window centre
 * where the map's CentrePoint is drawn, and the result is checked against control properties and
 * rendered pixels. Show must run first in each test, since it creates the window and controls.
 * Tile loading is awaited by rendering frames until a sampled pixel reaches an expected colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Eltador.AvaloniaTheme;
using Eltador.ExtensionMethods;
using Eltador.Maps;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using System.Collections;
using System.Net;

namespace Eltador.MapNavigator.Tests;

/// <summary>
/// The map controls in a real window, driven by headless mouse and keyboard input.
/// </summary>
public class MapControlTests
{
    private static readonly GeocodingPoint Berlin = new(52.52, 13.4);
    /// <summary>
    /// The window centre, where the map draws its CentrePoint.
    /// </summary>
    private static readonly Point Centre = new(400, 300);

    private readonly TestHost _host = new();
    private Window _window = null!;
    private MapNavigator _map = null!;
    private MapAreaSelect _area = null!;
    private MapCadModelOutline _outline = null!;

    /// <summary>
    /// A single polygon of the given points; the box spans their x and y, with heights 0 to 10.
    /// </summary>
    private class Outlines(params vec2[] points) : ICadModelOutlines
    {
        public (vec3 Min, vec3 Max) Bounds =>
            (new vec3(points.Min(p => p.x), 0, points.Min(p => p.y)), new vec3(points.Max(p => p.x), 10, points.Max(p => p.y)));

        public IEnumerator<IReadOnlyList<vec2>> GetEnumerator() => new List<IReadOnlyList<vec2>> { points }.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The area is 200 by 150 around Berlin, and the outline is a 40 by 30 rectangle centred there.
    /// </summary>
    private void Show(int zoom = 17, bool registerProvider = true)
    {
        if(registerProvider)
        {
            _host.BuildContainer();
        }
        else
        {
            // A lazy default that yields null leaves the map without a provider, so no tiles are
            // requested.
            MapTileProvider.SetDefault(new Lazy<MapTileProvider>(() => null!));
        }

        _area = new MapAreaSelect { AreaCentre = Berlin, AreaSize = new Size(200, 150) };
        _outline = new MapCadModelOutline
        {
            ModelCenter = Berlin,
            ModelOutlines = new Outlines(new vec2(0, 0), new vec2(40, 0), new vec2(40, 30), new vec2(0, 30))
        };
        _map = new MapNavigator { CentrePoint = Berlin, ZoomLevel = zoom, Child = new Panel { Children = { _area, _outline } } };
        _window = new Window { Width = 800, Height = 600, Content = _map };
        _window.Show();
        // Rendered until the map is loaded, which the retry of failed tiles needs.
        while(!_map.IsLoaded)
        {
            Render();
        }
    }

    /// <summary>
    /// Runs the queued jobs and renders a frame, as the render timer would.
    /// </summary>
    private static void Render()
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // Jobs run again after the tick, so work queued while that frame was drawn is also done.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Renders frames until the pixel meets the condition, failing after three seconds.
    /// </summary>
    private async Task PixelUntil(Point point, Func<Color, bool> condition)
    {
        var pixel = await PixelAfter(0, point);
        for(var tries = 0; !condition(pixel); tries++)
        {
            // 150 tries of 20 ms give the three-second limit.
            Assert.True(tries < 150, $"pixel {point} stays {pixel}");
            pixel = await PixelAfter(20, point);
        }
    }

    private async Task<Color> PixelAfter(int milliseconds, Point point)
    {
        await Task.Delay(milliseconds);
        Render();
        using var frame = _window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var pixel = new byte[4];
        // 32-bit pixels: the byte offset is row × RowBytes + column × 4, and the channel order
        // depends on whether the frame is RGBA or BGRA.
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + (int)point.Y * buffer.RowBytes + (int)point.X * 4, pixel, 0, 4);
        return buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888
            ? Color.FromArgb(pixel[3], pixel[0], pixel[1], pixel[2])
            : Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>
    /// A point's fractional tile offset from the map centre is scaled by MapTile.Size to pixels; a
    /// point one tile east of the centre lands MapTile.Size pixels right of Centre.
    /// </summary>
    private Point TilePixel(GeocodingPoint point) =>
        Centre + (GeographicTileSpaceConverter.GetTileLocation(point, _map.ZoomLevel).ToPoint()
                  - GeographicTileSpaceConverter.GetTileLocation(_map.CentrePoint, _map.ZoomLevel).ToPoint()) * MapTile.Size;

    private Point TileCorner()
    {
        var key = MapTileKey.GetKeyFromLocation(_map.CentrePoint, _map.ZoomLevel);
        // The integer key taken back through GetLongLat gives the north-west corner of the tile
        // that holds the map centre.
        return TilePixel(new GeocodingPoint(GeographicTileSpaceConverter.GetLongLat(new dvec2(key.X, key.Y), _map.ZoomLevel)));
    }

    private void Drag(Point from, Point to, RawInputModifiers modifiers = RawInputModifiers.None, bool release = true)
    {
        _window.MouseMove(from, modifiers);
        _window.MouseDown(from, MouseButton.Left, modifiers);
        // The halfway move lets the control see movement before the end point; with release false
        // the button stays down for keys pressed during the drag.
        _window.MouseMove(from + (to - from) / 2, modifiers);
        _window.MouseMove(to, modifiers);
        if(release)
        {
            _window.MouseUp(to, MouseButton.Left, modifiers);
        }
    }

    [AvaloniaFact]
    public async Task MapDrawsTheTilesAroundItsCentreAndRetriesAFailedOne()
    {
        Show();

        var bounds = _map.GeocodingBounds;
        Assert.InRange(Berlin.Latitude, bounds.BottomRight.Latitude, bounds.TopLeft.Latitude);
        Assert.InRange(Berlin.Longitude, bounds.TopLeft.Longitude, bounds.BottomRight.Longitude);
        // The green pixel shows that a served tile has been drawn there.
        await PixelUntil(TileCorner() + new Point(128, 300), pixel => pixel == Color.FromRgb(0, 255, 0));
        // The 800 by 600 view at zoom 17 asks for twelve different tiles.
        Assert.Equal(12, _host.TileRequests.Distinct().Count());

        var key = MapTileKey.GetKeyFromLocation(Berlin, 16);
        var failures = 0;
        // Only the first request for Berlin's zoom-16 tile answers 502; failures counts every
        // request for that tile, so 2 means one failure and one retry.
        _host.TileStatus = path => path.EndsWith($"/16/{key.X}/{key.Y}.png") && failures++ == 0 ? HttpStatusCode.BadGateway : HttpStatusCode.OK;
        _map.ZoomLevel = 16;
        Render();

        // The failed tile is outlined in red until its retry has loaded it.
        var tileEdge = new Point(Math.Floor(TileCorner().X + 0.001), TileCorner().Y + 100);
        await PixelUntil(tileEdge, pixel => pixel is { R: 255, G: < 150, B: < 150 });
        await PixelUntil(tileEdge, pixel => pixel == Color.FromRgb(0, 255, 0));
        Assert.Equal(2, failures);
    }

    [AvaloniaFact]
    public async Task WithoutARegisteredProviderTheMapDrawsBlankTiles()
    {
        Show(registerProvider: false);

        // A blank tile is WhiteSmoke, and nothing is requested.
        await PixelUntil(TileCorner() + new Point(128, 384), pixel => pixel == Colors.WhiteSmoke);
        Assert.Empty(_host.TileRequests);
    }

    /// <summary>
    /// The inverse of TilePixel: a screen pixel becomes a geographic point at the current zoom.
    /// </summary>
    private GeocodingPoint GeoAt(Point pixel) => new(GeographicTileSpaceConverter.GetLongLat(
        (GeographicTileSpaceConverter.GetTileLocation(_map.CentrePoint, _map.ZoomLevel).ToPoint() + (pixel - Centre) / MapTile.Size).ToDVec2(),
        _map.ZoomLevel));

    private static void AssertNear(Point expected, Point actual)
    {
        Assert.Equal(expected.X, actual.X, 3);
        Assert.Equal(expected.Y, actual.Y, 3);
    }

    [AvaloniaFact]
    public void LeftDragPansTheMapAndWrapsAtTheAntimeridian()
    {
        Show();
        var start = TilePixel(Berlin);

        Drag(new Point(100, 500), new Point(300, 450));

        // Berlin moves by the same (200, −50) as the drag, and the dragging pseudo-class is gone
        // after release.
        AssertNear(start + new Point(200, -50), TilePixel(Berlin));
        Assert.DoesNotContain(MapNavigator.DraggingPseudoClassName, _map.Classes);

        _map.ZoomLevel = 2;
        _map.CentrePoint = new GeocodingPoint(0, 179);
        Render();
        Drag(new Point(700, 100), new Point(444, 100));
        // At zoom 2 the world is 1024 pixels wide, so dragging 256 pixels left moves the centre
        // 90° east: 179 + 90 = 269, which wraps to −91.
        Assert.Equal(-91, _map.CentrePoint.Longitude, 3);
    }

    [AvaloniaFact]
    public void WheelAndZoomCommandsKeepTheirPointInPlaceWithinTheZoomLimits()
    {
        Show();
        var cursor = new Point(600, 150);
        var underCursor = GeoAt(cursor);

        _window.MouseWheel(cursor, new Vector(0, 1));

        // One wheel notch zooms in by one level, and the point under the cursor stays there.
        Assert.Equal(18, _map.ZoomLevel);
        AssertNear(cursor, TilePixel(underCursor));

        var point = GeoAt(new Point(200, 450));
        // The commands take the point to keep in place as their parameter.
        MapNavigator.DecreaseZoomCommand.Execute(point, _map);
        Assert.Equal(17, _map.ZoomLevel);
        AssertNear(new Point(200, 450), TilePixel(point));
        MapNavigator.IncreaseZoomCommand.Execute(point, _map);
        AssertNear(new Point(200, 450), TilePixel(point));

        var bubbled = false;
        _window.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => bubbled = true);
        // At MaxZoom the wheel does not zoom and is not handled, so the event bubbles to the
        // window.
        _map.ZoomLevel = MapNavigator.MaxZoom;
        _window.MouseWheel(cursor, new Vector(0, 1));
        Assert.Equal(MapNavigator.MaxZoom, _map.ZoomLevel);
        Assert.True(bubbled);
        Assert.False(MapNavigator.IncreaseZoomCommand.CanExecute(null, _map));
        _map.ZoomLevel = MapNavigator.MinZoom;
        Assert.False(MapNavigator.DecreaseZoomCommand.CanExecute(null, _map));
        Assert.True(MapNavigator.IncreaseZoomCommand.CanExecute(null, _map));
    }

    [AvaloniaFact]
    public void DraggingAnEdgeGripResizesTheAreaAndEscapeRestoresIt()
    {
        Show();
        var metresPerPixel = GeographicTileSpaceConverter.MetresPerPixel(Berlin.Latitude, 17);
        var rect = _area.GetAreaScreenRectangle()!.Rect;
        var grip = new Point(rect.Right - 2, rect.Center.Y);

        Drag(grip, grip + new Point(50, 0));

        // Only the right edge moves: 50 pixels at 17 are added in metres, and the centre shifts
        // half of that, 25 pixels.
        Assert.Equal(new Size(200 + 50 * metresPerPixel, 150), _area.AreaSize);
        AssertNear(Centre + new Point(25, 0), TilePixel(_area.AreaCentre));

        _area.AreaCentre = Berlin;
        _area.AreaSize = new Size(200, 150);
        Render();
        Drag(grip, grip + new Point(50, 0), release: false);
        // With Alt held during the drag, both edges move, so the width grows by 100 pixels and the
        // centre stays.
        _window.KeyPressQwerty(PhysicalKey.AltLeft, RawInputModifiers.Alt);

        Assert.Equal(200 + 100 * metresPerPixel, _area.AreaSize.Width, 6);
        AssertNear(Centre, TilePixel(_area.AreaCentre));

        // Escape during the drag restores the size and centre from before it, and the later
        // mouse-up keeps them.
        _window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.Alt);
        _window.MouseUp(grip + new Point(60, 0), MouseButton.Left, RawInputModifiers.Alt);
        Assert.Equal(new Size(200, 150), _area.AreaSize);
        Assert.Equal(Berlin, _area.AreaCentre);
    }

    [AvaloniaFact]
    public void ResizingFollowsTheAreaRotationAndClampsToTheMinimumSize()
    {
        Show();
        var metresPerPixel = GeographicTileSpaceConverter.MetresPerPixel(Berlin.Latitude, 17);
        // Turned 90°, the Right grip follows screen y, so a drag of (0, 50) widens the area and
        // moves its centre 25 pixels down.
        _area.AreaRotation = 90;

        Assert.True(_area.AdjustAreaScreenSize(Berlin, new Size(200, 150), new Point(0, 50), ResizeGripDirection.Right, MapAreaResizeBehavior.Standard));
        Assert.Equal(200 + 50 * metresPerPixel, _area.AreaSize.Width, 6);
        AssertNear(Centre + new Point(0, 25), TilePixel(_area.AreaCentre));

        // Dragging the Left grip by 400 pixels would shrink the area below its minimum, so the
        // width is clamped, false is returned, and the centre moves half the removed width toward
        // the fixed edge.
        Assert.False(_area.AdjustAreaScreenSize(Berlin, new Size(200, 150), new Point(0, 400), ResizeGripDirection.Left, MapAreaResizeBehavior.Standard));
        Assert.Equal(new Size(MapAreaSelect.MinimumAreaSize, 150), _area.AreaSize);
        AssertNear(Centre + new Point(0, (200 - MapAreaSelect.MinimumAreaSize) / 2 / metresPerPixel), TilePixel(_area.AreaCentre));
    }

    [AvaloniaFact]
    public void DraggingACornerGripTurnsTheAreaWithItsCursorShown()
    {
        Show();
        var rect = _area.GetAreaScreenRectangle()!.Rect;
        var grip = rect.TopRight + new Point(10, -10);
        var overlay = OverlayLayer.GetOverlayLayer(_window)!;

        // Hovering just outside the top-right corner shows a rotation cursor image in the overlay
        // layer.
        _window.MouseMove(grip);
        Assert.NotNull(((DrawingImage)overlay.Children.OfType<Image>().Single().Source!).Drawing);

        // The grip is turned 90° clockwise about Centre in screen coordinates, with y pointing
        // down: (dx, dy) becomes (−dy, dx).
        var turned = Centre + new Point(Centre.Y - grip.Y, grip.X - Centre.X);
        Drag(grip, turned);
        Assert.Equal(90, _area.AreaRotation, 6);

        // Dragging on to the point opposite the grip gives 180 while the button is down, and
        // Escape returns to the committed 90.
        Drag(turned, Centre + new Point(Centre.X - grip.X, Centre.Y - grip.Y), release: false);
        Assert.Equal(180, _area.CurrentAreaRotation, 6);
        _window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.Equal(90, _area.CurrentAreaRotation, 6);

        _window.MouseMove(new Point(5, 5));
        Assert.Empty(overlay.Children.OfType<Image>());
    }

    [AvaloniaFact]
    public async Task ModelOutlineIsDrawnFromZoom15AndItsHandleTurnsTheModel()
    {
        Show(zoom: 14);
        // At zoom 14 the tile shows at the centre, so no outline is drawn; at 15 the gray outline
        // covers it, but its rotator stays hidden.
        await PixelUntil(Centre, pixel => pixel == Color.FromRgb(0, 255, 0));
        _map.ZoomLevel = 15;
        await PixelUntil(Centre, pixel => pixel == Colors.Gray);
        var rotator = _outline.GetVisualChildren().OfType<MapCadModelRotator>().Single();
        Assert.False(rotator.IsVisible);

        _map.ZoomLevel = 16;
        Render();
        var metresPerPixel = GeographicTileSpaceConverter.MetresPerPixel(Berlin.Latitude, 16);
        // 40 metres in pixels at zoom 16, plus 2, rounded up.
        Assert.Equal(Math.Ceiling(40 / metresPerPixel + 2), _outline.OutlinePixelBounds.Width);
        Assert.True(rotator.IsVisible);

        // The rotator handle is 16 pixels above the outline's top.
        var handle = Centre + new Point(0, _outline.OutlinePixelBounds.Top - 16);
        _window.MouseMove(handle);
        Assert.Contains(MapCadModelOutline.PointerOverRotatorPseudoClassName, _outline.Classes);
        var cursor = OverlayLayer.GetOverlayLayer(_window)!.Children.OfType<Image>().Single();
        Assert.Equal(cursor.Source!.Size, cursor.Bounds.Size);

        // The handle lies d pixels above Centre; moving it to d pixels right of Centre turns the
        // model 90° clockwise.
        Drag(handle, Centre + new Point(Centre.Y - handle.Y, 0));
        Assert.Equal(90, _outline.ModelRotation, 6);
        Assert.Equal(90, _outline.CurrentModelRotation, 6);
    }
}
