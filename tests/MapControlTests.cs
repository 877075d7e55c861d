using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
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
    private static readonly Point Centre = new(400, 300);

    private readonly TestHost _host = new();
    private Window _window = null!;
    private MapNavigator _map = null!;
    private MapAreaSelect _area = null!;
    private MapCadModelOutline _outline = null!;

    private class Outlines(params vec2[] points) : ICadModelOutlines
    {
        public (vec3 Min, vec3 Max) Bounds =>
            (new vec3(points.Min(p => p.x), 0, points.Min(p => p.y)), new vec3(points.Max(p => p.x), 10, points.Max(p => p.y)));

        public IEnumerator<IReadOnlyList<vec2>> GetEnumerator() => new List<IReadOnlyList<vec2>> { points }.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private void Show(int zoom = 17, bool registerProvider = true)
    {
        if(registerProvider)
        {
            _host.BuildContainer();
        }
        else
        {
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
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + (int)point.Y * buffer.RowBytes + (int)point.X * 4, pixel, 0, 4);
        return buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888
            ? Color.FromArgb(pixel[3], pixel[0], pixel[1], pixel[2])
            : Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
    }

    private Point TilePixel(GeocodingPoint point) =>
        Centre + (GeographicTileSpaceConverter.GetTileLocation(point, _map.ZoomLevel).ToPoint()
                  - GeographicTileSpaceConverter.GetTileLocation(_map.CentrePoint, _map.ZoomLevel).ToPoint()) * MapTile.Size;

    private Point TileCorner()
    {
        var key = MapTileKey.GetKeyFromLocation(_map.CentrePoint, _map.ZoomLevel);
        return TilePixel(new GeocodingPoint(GeographicTileSpaceConverter.GetLongLat(new dvec2(key.X, key.Y), _map.ZoomLevel)));
    }

    private void Drag(Point from, Point to, RawInputModifiers modifiers = RawInputModifiers.None, bool release = true)
    {
        _window.MouseMove(from, modifiers);
        _window.MouseDown(from, MouseButton.Left, modifiers);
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
        await PixelUntil(TileCorner() + new Point(128, 300), pixel => pixel == Color.FromRgb(0, 255, 0));
        Assert.Equal(12, _host.TileRequests.Distinct().Count());

        var key = MapTileKey.GetKeyFromLocation(Berlin, 16);
        var failures = 0;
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

        await PixelUntil(TileCorner() + new Point(128, 384), pixel => pixel == Colors.WhiteSmoke);
        Assert.Empty(_host.TileRequests);
    }
}
