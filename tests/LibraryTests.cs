/*
 * Tests of the map library without a window: container registration of the shared tile provider,
 * tile download, retry and caching through a test host, tile key ranges and clamping, the
 * Web-Mercator conversions, model location lookup with and without IP fallback, and the city label
 * built from an address. Each test builds its own TestHost, which records tile and geocoding
 * requests and whose tile status can be switched during a test.
 */
using Autofac;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Eltador.Cad.SiteLocations;
using Eltador.Maps;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using System.Net;

namespace Eltador.MapNavigator.Tests;

public class LibraryTests
{
    [AvaloniaFact]
    public void ModuleAndBootstrapperRegisterTheSharedTileProviderTheLocationProviderAndTheTheme()
    {
        // The module and the registration extension method are checked the same way, each in a
        // fresh container.
        foreach(var register in new Action<ContainerBuilder>[] { b => b.RegisterModule<MapNavigatorModule>(), b => b.RegisterMapNavigatorTypes() })
        {
            using var container = new TestHost().BuildContainer(register);

            var tileProvider = container.Resolve<IMapTileProvider>();
            // One tile provider instance is shared by the interface, the concrete type and
            // MapTileProvider.Default, but each resolve of the location data provider gives a new
            // instance.
            Assert.Same(tileProvider, container.Resolve<MapTileProvider>());
            Assert.Same(tileProvider, MapTileProvider.Default);
            Assert.NotSame(container.Resolve<IModelLocationDataProvider>(), container.Resolve<IModelLocationDataProvider>());
            Assert.Contains(typeof(MapNavigator), container.Resolve<ResourceInclude>().Loaded.Keys);
        }
    }

    private static readonly GeocodingPoint Berlin = new(52.52, 13.4);

    [AvaloniaFact]
    public async Task TileProviderDownloadsTilesByZoomXYAndRestartsFailedDownloads()
    {
        // Every tile answers 404 at first, so the first download fails.
        var host = new TestHost { TileStatus = _ => HttpStatusCode.NotFound };
        var provider = new MapTileProvider(host);
        var key = MapTileKey.GetKeyFromLocation(Berlin, 12);

        var failed = provider.GetMapTile(key);
        // The failure surfaces only when the Image task is awaited; the request path must end in
        // zoom/x/y with no doubled slash.
        await Assert.ThrowsAsync<HttpRequestException>(() => failed.Image);
        Assert.EndsWith($"/12/{key.X}/{key.Y}.png", host.TileRequests.Single());
        Assert.DoesNotContain("//", host.TileRequests.Single());

        host.TileStatus = _ => HttpStatusCode.OK;
        // After the server recovers, the same key starts a new download instead of returning the
        // failed task; the successful one is then cached, so the third call reuses it and only two
        // requests are sent.
        var retried = provider.GetMapTile(key);
        Assert.NotSame(failed.Image, retried.Image);
        Assert.Same(retried.Image, provider.GetMapTile(key).Image);
        Assert.Equal(256, (await retried.Image).PixelSize.Width);
        Assert.Equal(2, host.TileRequests.Count);
    }

    [Fact]
    public void TileKeysCoverTheBoundsWhicheverWayTheirYIndicesRun()
    {
        var provider = new MapTileProvider(new TestHost());
        var northWest = new GeocodingPoint(60, -10);
        var southEast = new GeocodingPoint(40, 20);

        var keys = provider.GetMapTileKeys(new GeocodingBounds(northWest, southEast), 4);
        var flipped = provider.GetMapTileKeys(new GeocodingBounds(new GeocodingPoint(40, -10), new GeocodingPoint(60, 20)), 4);

        // At zoom 4 (16 tiles a row), longitude −10 gives x 7.56 and 20 gives 8.89, so x runs 7 to
        // 8; latitude 60 gives y ≈ 4.65 and 40 gives y ≈ 6.06, so y runs 4 to 6, x varying
        // slowest.
        var expected = from x in Enumerable.Range(7, 2) from y in Enumerable.Range(4, 3) select new MapTileKey(x, y, 4);
        Assert.Equal(expected, keys);
        Assert.Equal(expected, flipped);
    }

    [Fact]
    public void TileKeysRejectIndicesOffTheGridAndLocationsAreClampedToIt()
    {
        // Zoom 20 is rejected, x 4 lies past the maximum index 3 at zoom 2, and y −1 is negative.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MapTileKey(0, 0, 20));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MapTileKey(4, 0, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new MapTileKey(0, -1, 2));

        // Longitude 180 maps to x 4, one past the grid, and latitude 89 maps to y ≈ −1.02, so both
        // are clamped, giving (3, 0); the opposite corner clamps to (0, 3).
        Assert.Equal(new MapTileKey(3, 0, 2), MapTileKey.GetKeyFromLocation(new GeocodingPoint(89, 180), 2));
        Assert.Equal(new MapTileKey(0, 3, 2), MapTileKey.GetKeyFromLocation(new GeocodingPoint(-89, -180), 2));
    }

    [Fact]
    public void TileSpaceConversionFollowsWebMercator()
    {
        var origin = GeographicTileSpaceConverter.GetTileLocation(new GeocodingPoint(0, 0), 0);
        // Longitude 0 gives 180 / 360 = 0.5 and latitude 0 gives (1 − 0) / 2 = 0.5 of the single
        // tile at zoom 0.
        Assert.Equal((0.5, 0.5), (origin.x, origin.y));

        var back = new GeocodingPoint(GeographicTileSpaceConverter.GetLongLat(GeographicTileSpaceConverter.GetTileLocation(Berlin, 15), 15));
        Assert.Equal(Berlin.Latitude, back.Latitude, 9);
        Assert.Equal(Berlin.Longitude, back.Longitude, 9);

        Assert.Equal(156543.03, GeographicTileSpaceConverter.MetresPerPixel(0, 0), 2);
        Assert.Equal(15, GeographicTileSpaceConverter.GetMaxTileIndex(4));
        // The vector is (longitude, latitude), so 89 is the latitude; it is clamped to
        // MaxLatitude, and longitude 200 is also out of range.
        Assert.Equal(GeocodingPoint.MaxLatitude, GeocodingPoint.Clamp(new dvec2(200, 89)).Latitude);
    }

    [Fact]
    public async Task ModelLocationComesFromTheCadSiteInDegreesWithItsAddressInTheActiveLanguage()
    {
        // The CAD site gives latitude and longitude in radians: π/4 must come back as 45° and π/18
        // as 10°.
        var host = new TestHost
        {
            Site = new SiteLocation { GeoLocation = new GeoLocation { Latitude = Math.PI / 4, Longitude = Math.PI / 18, NorthAngle = 30 }, Elevation = 34 }
        };
        using var container = host.BuildContainer();

        var data = await container.Resolve<IModelLocationDataProvider>().GetModelLocationDataAsync(true);

        Assert.Equal(45, data.GeoLocationAddress!.GeoLocation.Latitude, 9);
        Assert.Equal(10, data.GeoLocationAddress.GeoLocation.Longitude, 9);
        Assert.Equal((30d, 34d), (data.NorthAngle, data.Elevation));
        Assert.Equal("Berlin", data.GeoLocationAddress.Address!.City);
        // Exactly one geocoding request is made, for the converted point and in the active
        // language "de".
        Assert.Equal((data.GeoLocationAddress.GeoLocation, "de"), host.GeocodingRequests.Single());
    }

    [Fact]
    public async Task ModelLocationFallsBackToTheIpLocationOnlyWhenAllowed()
    {
        // One site leaves latitude and longitude unset, and the other host's document cannot be
        // opened.
        var unset = new TestHost { Site = new SiteLocation { GeoLocation = new GeoLocation { NorthAngle = 30 }, Elevation = 34 } };
        var closed = new TestHost { IsSourceAccessible = false };

        foreach(var host in new[] { unset, closed })
        {
            var provider = host.BuildContainer().Resolve<IModelLocationDataProvider>();
            // Without fallback, neither host yields data.
            Assert.Null(await provider.GetModelLocationDataAsync(false));

            // With fallback, the IP location is used and the north angle is 0, not the site's 30.
            var data = await provider.GetModelLocationDataAsync(true);
            Assert.Equal(new GeocodingPoint(52.52, 13.4), data.GeoLocationAddress!.GeoLocation);
            Assert.Equal(0, data.NorthAngle);
        }
    }

    [Fact]
    public void CityLabelIsPostcodeAndFirstPlaceName()
    {
        // Postcode and City are joined with a space, and Town is ignored when City is present; a
        // village alone gets no postcode prefix, and a postcode with no place name fails with a
        // null label.
        Assert.True(GeocodingResultParser.TryGetCityData(new GeocodingAddress { Postcode = "10115", City = "Berlin", Town = "Mitte" }, out var city));
        Assert.Equal("10115 Berlin", city);
        Assert.True(GeocodingResultParser.TryGetCityData(new GeocodingAddress { Village = "Zeuthen" }, out var village));
        Assert.Equal("Zeuthen", village);
        Assert.False(GeocodingResultParser.TryGetCityData(new GeocodingAddress { Postcode = "10115" }, out var none));
        Assert.Null(none);
    }
}
