/*
 * Identifies one map tile by column, row and zoom, checks the indices against the grid size for
 * that zoom, and finds the tile that covers a geographic point. Equality and hashing use all three
 * values, so keys can serve as dictionary keys, as in the tile cache.
 */
using Eltador.ExtensionMethods;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using System;

namespace Eltador.Maps
{
    public struct MapTileKey
    {
        /// <summary>
        /// The width and height of a OSM tile in pixel.
        /// </summary>
        public const int TilePixelSize = 256;

        public int X { get; }

        public int Y { get; }

        /// <summary>
        /// Zoom level is in [0,19]
        /// </summary>
        public int Zoom { get; }


        public MapTileKey(int x, int y, int zoom)
        {
            // The zoom is checked before GetMaxTileIndex is called, so that call never receives an
            // out-of-range zoom.
            if(zoom is < 0 or > 19)
            {
                throw new ArgumentOutOfRangeException(nameof(zoom), "Zoom levels are 0-19.");
            }

            var maxIndex = GeographicTileSpaceConverter.GetMaxTileIndex(zoom);
            if(x < 0 || x > maxIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(x));
            }

            if(y < 0 || y > maxIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(y));
            }

            X = x;
            Y = y;
            Zoom = zoom;
        }


        /// <summary>
        /// Tile-space coordinates are clamped into the grid before flooring, so points beyond the
        /// map's edges land on the border tiles. For example, an x of 3.7 becomes column 3.
        /// </summary>
        public static MapTileKey GetKeyFromLocation(GeocodingPoint point, int zoom)
        {
            var maxIndex = GeographicTileSpaceConverter.GetMaxTileIndex(zoom);
            var tileLocation = GeographicTileSpaceConverter.GetTileLocation(point, zoom);
            var clampedLocation = new Avalonia.Point(tileLocation.x.Clamp(0, maxIndex),
                tileLocation.y.Clamp(0, maxIndex));
            return new MapTileKey((int)Math.Floor(clampedLocation.X), (int)Math.Floor(clampedLocation.Y), zoom);
        }


        public static bool operator ==(MapTileKey left, MapTileKey right)
        {
            return left.X == right.X && left.Y == right.Y && left.Zoom == right.Zoom;
        }

        public static bool operator !=(MapTileKey left, MapTileKey right)
        {
            return !(left == right);
        }

        public override bool Equals(object? obj)
        {
            if(obj is MapTileKey key)
            {
                return this == key;
            }

            return false;
        }

        /// <summary>
        /// Mixes X, Y and Zoom in a fixed order, so keys with swapped X and Y generally hash
        /// differently.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 1892950813;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            hashCode = hashCode * -1521134295 + Zoom.GetHashCode();
            return hashCode;
        }
    }
}
