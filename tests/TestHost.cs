/*
 * Runs the tests in a headless Avalonia application that uses Skia and the Fluent theme, with one
 * object standing in for the host's services. Tests set its properties to steer answers and read
 * the requests it records. BuildContainer registers that object and then the library module, and
 * merges the module's resources into the application once.
 */
using Autofac;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Eltador.Cad.SiteLocations;
using Eltador.Maps;
using Eltador.Network;
using Eltador.Renderer;
using Eltador.SiteContext.Geocoding;
using EltadorSettings.Localization;
using System.Net;
using System.Runtime.InteropServices;
using Avalonia.Platform;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Eltador.MapNavigator.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltador.MapNavigator.Tests;

public class TestApp : Application
{
    /// <summary>
    /// With UseHeadlessDrawing off, Skia does the drawing, so bitmaps are really rendered and
    /// encoded.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize() => Styles.Add(new FluentTheme());
}

/// <summary>
/// Test doubles of the host program's services, registered in the container as the host does.
/// </summary>
public class TestHost : ICadSiteLocations, IRendererActiveDocumentObserver, IPGeoloactionClient, IGeocodingClient,
    ILanguagesProvider, IHttpProvider
{
    public SiteLocation Site { get; set; } = new();
    public bool IsSourceAccessible { get; set; } = true;
    public string? Source { get; set; } = "site.json";
    public IpGeolocation IpLocation { get; set; } = new() { Latitude = 52.52, Longitude = 13.4 };
    public string ActiveLanguage { get; set; } = "de";
    /// <summary>
    /// Records each geocoding call with its point and language, in call order.
    /// </summary>
    public List<(GeocodingPoint Point, string Language)> GeocodingRequests { get; } = new();
    public List<string> TileRequests { get; } = new();
    /// <summary>Answers a tile request; by default every tile is found.</summary>
    public Func<string, HttpStatusCode> TileStatus { get; set; } = _ => HttpStatusCode.OK;

    public Task<SiteLocation> GetSiteLocationAsync(string source) => Task.FromResult(Site);

    public Task<IpGeolocation> GetGeolocationFromIpAsync() => Task.FromResult(IpLocation);

    public Task<GeocodingResult> GetLocationDataAsync(GeocodingPoint point, string language)
    {
        GeocodingRequests.Add((point, language));
        // Every lookup returns the same address whatever the point, with only the city set.
        return Task.FromResult(new GeocodingResult { Address = new GeocodingAddress { City = "Berlin" } });
    }

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
    {
        // Holding each response back lets several tile requests be in flight at once, which is why
        // the list is locked.
        await Task.Delay(50);
        var path = request.RequestUri!.AbsolutePath;
        lock(TileRequests)
        {
            TileRequests.Add(path);
        }

        // TileStatus sees only the URI path, without the query string.
        var status = TileStatus(path);
        // Only an OK response carries a body; any other status comes back empty.
        return status != HttpStatusCode.OK
            ? new HttpResponseMessage(status)
            : new HttpResponseMessage(status) { Content = new ByteArrayContent(TilePng.Value) };
    }

    /// <summary>
    /// Built on first use and shared by all instances: a MapTile.Size square bitmap with every
    /// pixel set to one value, saved to bytes.
    /// </summary>
    private static readonly Lazy<byte[]> TilePng = new(() =>
    {
        using var bitmap = new WriteableBitmap(new PixelSize(MapTile.Size, MapTile.Size), new Vector(96, 96), PixelFormat.Bgra8888);
        using(var buffer = bitmap.Lock())
        {
            // Writes one 4-byte value for each Bgra8888 pixel, MapTile.Size squared in all.
            Marshal.Copy(Enumerable.Repeat(unchecked((int)0xFF00FF00), MapTile.Size * MapTile.Size).ToArray(), 0, buffer.Address, MapTile.Size * MapTile.Size);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    });

    /// <summary>
    /// Builds the container as the host does: its services, then the library's module; the
    /// module's theme is merged into the application's resources.
    /// </summary>
    public IContainer BuildContainer(Action<ContainerBuilder>? register = null)
    {
        var builder = new ContainerBuilder();
        // Every service interface resolves to this same instance and its recorded requests.
        builder.RegisterInstance(this).AsImplementedInterfaces();
        (register ?? (b => b.RegisterModule<MapNavigatorModule>()))(builder);
        // When a callback is given, it replaces the default module registration rather than adding
        // to it.
        var container = builder.Build();
        var resources = Application.Current?.Resources.MergedDictionaries;
        // Merges only while the application has no merged dictionaries, so repeated builds add the
        // theme once.
        if(resources != null && resources.Count == 0)
        {
            // Resolve throws unless the module or callback registered a ResourceInclude.
            resources.Add(container.Resolve<ResourceInclude>());
        }

        return container;
    }
}
