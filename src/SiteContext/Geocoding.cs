using GlmSharp;
using System;
using System.Threading.Tasks;

namespace Eltador.SiteContext.Geocoding
{
    /// <summary>
    /// A geographic location in degrees.
    /// </summary>
    public struct GeocodingPoint
    {
        /// <summary>
        /// The northern and southern limit of the Web-Mercator map, in degrees.
        /// </summary>
        public const double MaxLatitude = 85.05112878;

        public double Latitude { get; }

        public double Longitude { get; }

        public GeocodingPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <param name="longLat">x is the longitude, y the latitude.</param>
        public GeocodingPoint(dvec2 longLat) : this(longLat.y, longLat.x)
        {
        }

        /// <summary>
        /// Limits a longitude/latitude pair to the area the map shows.
        /// </summary>
        public static GeocodingPoint Clamp(dvec2 longLat) =>
            new(Math.Clamp(longLat.y, -MaxLatitude, MaxLatitude), Math.Clamp(longLat.x, -180, 180));
    }

    public struct GeocodingBounds
    {
        public GeocodingPoint TopLeft { get; }

        public GeocodingPoint BottomRight { get; }

        public GeocodingBounds(GeocodingPoint topLeft, GeocodingPoint bottomRight)
        {
            TopLeft = topLeft;
            BottomRight = bottomRight;
        }
    }

    public class GeocodingAddress
    {
        public string? City { get; set; }

        public string? Town { get; set; }

        public string? Village { get; set; }

        public string? Postcode { get; set; }
    }

    public class GeocodingResult
    {
        public GeocodingAddress? Address { get; set; }
    }

    /// <summary>
    /// Reverse geocoding; the host program hands in the implementation.
    /// </summary>
    public interface IGeocodingClient
    {
        Task<GeocodingResult> GetLocationDataAsync(GeocodingPoint point, string language);
    }
}
