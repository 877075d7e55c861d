/*
 * Converts geographic degrees to and from fractional Web-Mercator tile coordinates, and declares
 * the interfaces through which map tiles are looked up by bounds and zoom or by key, and a model's
 * location data is fetched asynchronously. The model location types carry the converted point, an
 * optional address, a north angle and an elevation. GetTileLocation and GetLongLat are inverses at
 * one zoom, so a point round-trips through tile space.
 */
using Eltador.Maps;
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.SiteContext
{
    public interface IMapTileProvider
    {
        ICollection<MapTileKey> GetMapTileKeys(GeocodingBounds bounds, int zoom);

        ICollection<MapTile> GetMapTiles(GeocodingBounds bounds, int zoom);

        MapTile GetMapTile(MapTileKey key);
    }

    public interface IModelLocationDataProvider
    {
        Task<ModelLocation.ModelLocationData> GetModelLocationDataAsync(bool fallbackToIp);
    }

    /// <summary>
    /// Converts between degrees and slippy-map tile space (Web-Mercator, 2^zoom tiles a row,
    /// x from the west, y from the north).
    /// </summary>
    public static class GeographicTileSpaceConverter
    {
        private const double EarthRadius = 6378137;

        /// <summary>
        /// Highest x or y index at a zoom; for example, zoom 4 has 16 tiles a row, so indices run 0
        /// to 15.
        /// </summary>
        public static int GetMaxTileIndex(int zoom) => (1 << zoom) - 1;

        public static dvec2 GetTileLocation(GeocodingPoint point, int zoom)
        {
            var tilesPerRow = Math.Pow(2, zoom);
            var latitude = point.Latitude * Math.PI / 180;
            var x = (point.Longitude + 180) / 360 * tilesPerRow;
            // The Mercator term ln(tan φ + sec φ) is 0 at the equator, so latitude 0 gives (1 − 0)
            // / 2 = 0.5 of a row; it grows toward the north, which makes y smaller there.
            var y = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * tilesPerRow;
            return new dvec2(x, y);
        }

        /// <returns>x is the longitude, y the latitude.</returns>
        public static dvec2 GetLongLat(dvec2 tileLocation, int zoom)
        {
            var tilesPerRow = Math.Pow(2, zoom);
            var longitude = tileLocation.x / tilesPerRow * 360 - 180;
            // The inverse of the formula in GetTileLocation: y at half the row count gives sinh(0)
            // = 0, which is latitude 0.
            var latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * tileLocation.y / tilesPerRow)));
            return new dvec2(longitude, latitude * 180 / Math.PI);
        }

        /// <summary>
        /// The equator's length divided by the world's width in pixels, shrunk by cos(latitude); at
        /// latitude 0 and zoom 0 with 256-pixel tiles this is 40,075,016.69 / 256 ≈ 156,543.03
        /// metres.
        /// </summary>
        public static double MetresPerPixel(double latitude, int zoom) =>
            2 * Math.PI * EarthRadius * Math.Cos(latitude * Math.PI / 180) / (MapTileKey.TilePixelSize * Math.Pow(2, zoom));
    }
}

namespace Eltador.SiteContext.ModelLocation
{
    public class ModelLocationData
    {
        public GeoLocationAddress? GeoLocationAddress { get; set; }

        public double NorthAngle { get; set; }

        public double Elevation { get; set; }
    }

    public class GeoLocationAddress
    {
        public Geocoding.GeocodingPoint GeoLocation { get; set; }

        public Geocoding.GeocodingAddress? Address { get; set; }
    }
}
