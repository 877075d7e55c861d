// The host program's services that the library calls. The host registers their implementations
// in its Autofac container; the stand-ins are in stubs/Host.
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Eltador.Cad.SiteLocations
{
    public interface ICadSiteLocations
    {
        Task<SiteLocation> GetSiteLocationAsync(string source);
    }

    public class SiteLocation
    {
        public GeoLocation? GeoLocation { get; set; }

        public double Elevation { get; set; }
    }

    /// <summary>
    /// Latitude and longitude are in radians.
    /// </summary>
    public class GeoLocation
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double NorthAngle { get; set; }
    }
}

namespace Eltador.Renderer
{
    public interface IRendererActiveDocumentObserver
    {
        bool IsSourceAccessible { get; }

        /// <summary>
        /// The active document.
        /// </summary>
        string? Source { get; }
    }
}

namespace Eltador.Network
{
    public interface IHttpProvider
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    public interface IPGeoloactionClient
    {
        Task<IpGeolocation> GetGeolocationFromIpAsync();
    }

    /// <summary>
    /// Latitude and longitude are in degrees.
    /// </summary>
    public class IpGeolocation
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}

namespace EltadorSettings.Localization
{
    public interface ILanguagesProvider
    {
        string ActiveLanguage { get; }
    }
}

namespace Eltador.ViewModels.SiteContext
{
    /// <summary>
    /// The footprint polygons of the CAD model in metres (x is the model's x, y its z), with the
    /// model's box.
    /// </summary>
    public interface ICadModelOutlines : IEnumerable<IReadOnlyList<vec2>>
    {
        (vec3 Min, vec3 Max) Bounds { get; }
    }
}
