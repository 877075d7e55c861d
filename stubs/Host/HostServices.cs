// Stand-ins for the host's renderer (the active document), IP geolocation service and language
// settings.
using Eltador.Network;
using Eltador.Renderer;
using EltadorSettings.Localization;
using System.Globalization;

namespace Eltador.Host.Stubs;

/// <summary>
/// The renderer's active document: the document path given to the program.
/// </summary>
public class ActiveDocumentObserver : IRendererActiveDocumentObserver
{
    public ActiveDocumentObserver(string? source)
    {
        Source = source;
    }

    public string? Source { get; }

    public bool IsSourceAccessible => File.Exists(Source);
}

/// <summary>
/// The IP geolocation service: the location is taken from IP_GEOLOCATION ("latitude,longitude").
/// </summary>
public class EnvironmentIpGeolocationClient : IPGeoloactionClient
{
    public Task<IpGeolocation> GetGeolocationFromIpAsync()
    {
        var value = Environment.GetEnvironmentVariable("IP_GEOLOCATION")
                    ?? throw new InvalidOperationException("IP geolocation is not available: set IP_GEOLOCATION=latitude,longitude, e.g. IP_GEOLOCATION=52.52,13.40.");
        var parts = value.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return Task.FromResult(new IpGeolocation { Latitude = parts[0], Longitude = parts[1] });
    }
}

/// <summary>
/// The active language is the two-letter language of the current UI culture.
/// </summary>
public class CultureLanguagesProvider : ILanguagesProvider
{
    public string ActiveLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
