// The host's part: registers the host services (stand-ins from stubs/Host) and the library's
// module, prints the model location, and shows the map with the site area and the model outline.
// Usage: dotnet run --project example -- example/site.json
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Eltador;
using Eltador.Cad.SiteLocations;
using Eltador.Host.Stubs;
using Eltador.MapNavigator;
using Eltador.Network;
using Eltador.Renderer;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using EltadorSettings.Localization;

AppBuilder.Configure<ExampleApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);

internal class ExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>
    /// Exceptions are caught here because this is async void: one escaping it would surface on the
    /// UI thread. A failure instead prints its message and exits with code 1.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var documentPath = desktop.Args?.FirstOrDefault();
        try
        {
            desktop.MainWindow = await CreateWindowAsync(documentPath);
            desktop.MainWindow.Show();
        }
        catch(Exception e)
        {
            Console.Error.WriteLine(e.Message);
            Environment.Exit(1);
        }
    }

    private async Task<Window> CreateWindowAsync(string? documentPath)
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<CadDocumentSiteLocations>().As<ICadSiteLocations>();
        builder.RegisterInstance(new ActiveDocumentObserver(documentPath)).As<IRendererActiveDocumentObserver>();
        builder.RegisterType<TileServer>().As<IHttpProvider>();
        builder.RegisterType<PlacesGeocodingClient>().As<IGeocodingClient>();
        builder.RegisterType<EnvironmentIpGeolocationClient>().As<IPGeoloactionClient>();
        builder.RegisterType<CultureLanguagesProvider>().As<ILanguagesProvider>();
        builder.RegisterModule<MapNavigatorModule>();
        var container = builder.Build();
        // The module's ResourceIncludes hold the control themes, keyed by control type. They are
        // merged before any map control is created so that each control finds its theme.
        foreach(var resources in container.Resolve<IEnumerable<ResourceInclude>>())
        {
            Resources.MergedDictionaries.Add(resources);
        }

        // With true, an unset or inaccessible CAD site falls back to the IP location. With false
        // the result can be null, and the next line would then throw.
        var location = await container.Resolve<IModelLocationDataProvider>().GetModelLocationDataAsync(true);
        var centre = location.GeoLocationAddress!.GeoLocation;
        Console.WriteLine($"Location: {Format(centre)}");
        Console.WriteLine($"North angle: {location.NorthAngle}");
        Console.WriteLine($"Elevation: {location.Elevation}");
        Console.WriteLine(GeocodingResultParser.TryGetCityData(location.GeoLocationAddress.Address, out var city)
            ? $"City: {city}"
            : "City: none");

        var map = new MapNavigator { CentrePoint = centre, ZoomLevel = 17 };
        var area = new MapAreaSelect { AreaCentre = centre, AreaSize = new Size(200, 150) };
        var outline = new MapCadModelOutline
        {
            ModelCenter = centre,
            ModelRotation = location.NorthAngle,
            ModelOutlines = File.Exists(documentPath) ? new CadDocumentOutlines(await CadDocument.ReadAsync(documentPath)) : null!
        };
        map.Child = new Panel { Children = { area, outline } };
        // The listed properties are echoed to the console as the user pans, zooms, resizes or
        // turns.
        Print(map, MapNavigator.CentrePointProperty, MapNavigator.ZoomLevelProperty);
        Print(area, MapAreaSelect.AreaCentreProperty, MapAreaSelect.AreaSizeProperty, MapAreaSelect.AreaRotationProperty);
        Print(outline, MapCadModelOutline.ModelRotationProperty);
        return new Window { Title = "Map navigator example", Width = 1000, Height = 700, Content = map };
    }

    /// <summary>
    /// The handler stays subscribed for the control's lifetime and ignores every property not
    /// listed.
    /// </summary>
    private static void Print(AvaloniaObject control, params AvaloniaProperty[] properties) =>
        control.PropertyChanged += (_, e) =>
        {
            if(properties.Contains(e.Property))
            {
                // Points print with six decimals, about 0.1 m of latitude.
                Console.WriteLine($"{e.Property.Name}: {(e.NewValue is GeocodingPoint point ? Format(point) : e.NewValue)}");
            }
        };

    private static string Format(GeocodingPoint point) => $"{point.Latitude:F6}, {point.Longitude:F6}";
}
