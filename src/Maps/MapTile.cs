/*
 * Pairs a tile key with a task that yields the tile's bitmap. The nested comparer treats two tiles
 * as equal when their keys match, ignoring the image task.
 */
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.Maps
{
    public struct MapTile
    {
        public const int Size = MapTileKey.TilePixelSize;

        public MapTileKey Key { get; init; }

        public Task<Bitmap> Image { get; init; }


        public class KeyComparer : IEqualityComparer<MapTile>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public bool Equals(MapTile x, MapTile y)
            {
                return x.Key == y.Key;
            }

            public int GetHashCode(MapTile tile)
            {
                return tile.Key.GetHashCode();
            }
        }
    }
}
