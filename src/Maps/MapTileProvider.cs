using Avalonia.Media.Imaging;
using Eltador.Network;
using Eltador.SiteContext.Geocoding;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Eltador.Maps
{
    internal class MapTileProvider : SiteContext.IMapTileProvider
    {
        #region Fields

        private readonly IHttpProvider _httpProvider;

        /// <summary>
        /// Entries are held weakly so unused tile bitmaps can be collected; a dead reference
        /// triggers a new download.
        /// </summary>
        private readonly ConcurrentDictionary<MapTileKey, System.WeakReference<Task<Bitmap>>> _mapTileCache = new();

        #endregion


        #region Constants

        private const string ApiKey = "YOUR_API_KEY";

        #endregion


        #region Public properties

        private string BaseApiUri => $@"https://tile.geofabrik.de/{ApiKey}/";


        private static System.Lazy<MapTileProvider>? _default;
        public static MapTileProvider? Default => _default?.Value;

        internal static void SetDefault(System.Lazy<MapTileProvider> lazyProvider)
        {
            _default = lazyProvider;
        }

        #endregion


        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MapTileProvider"/> class using the specified HTTP provider.
        /// </summary>
        public MapTileProvider(IHttpProvider httpProvider)
        {
            _httpProvider = httpProvider;
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Returns the OSM tile keys that are needed to render the specified bounds.
        /// </summary>
        /// <param name="bounds"> The geocoding bounds to retrieve the OSM tile keys for. </param>
        /// <param name="zoom"> The tile zoom level. </param>
        /// <returns>Returns the OSM tile keys.</returns>
        public ICollection<MapTileKey> GetMapTileKeys(GeocodingBounds bounds, int zoom)
        {
            // Top-left may have a larger Y index than bottom-right depending on the bounds
            // orientation, so Y is ordered explicitly below.
            var topLeftKey = MapTileKey.GetKeyFromLocation(bounds.TopLeft, zoom);
            var bottomRightKey = MapTileKey.GetKeyFromLocation(bounds.BottomRight, zoom);

            int minY;
            int maxY;
            if(topLeftKey.Y >= bottomRightKey.Y)
            {
                minY = bottomRightKey.Y;
                maxY = topLeftKey.Y;
            }
            else
            {
                minY = topLeftKey.Y;
                maxY = bottomRightKey.Y;
            }

            var keys = new List<MapTileKey>();
            // X is not reordered; if the top-left X exceeds the bottom-right X, no keys are
            // returned.
            for (int x = topLeftKey.X; x <= bottomRightKey.X; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    keys.Add(new MapTileKey(x, y, zoom));
                }
            }

            return keys;
        }


        /// <summary>
        /// Returns the base OSM tiles that are needed to render the specified bounds.
        /// </summary>
        /// <param name="bounds"> The geocoding bounds to retrieve the OSM tiles for. </param>
        /// <param name="zoom"> The tile zoom level. </param>
        /// <returns>Returns the OSM tiles.</returns>
        public ICollection<MapTile> GetMapTiles(GeocodingBounds bounds, int zoom)
        {
            var mapTileKeys = GetMapTileKeys(bounds, zoom);
            return mapTileKeys.Select(GetMapTile).ToArray();
        }


        /// <summary>
        /// Returns the base OSM tile that is needed to render the specified location and zoom configuration.
        /// </summary>
        /// <param name="key"> The key defining the location and zoom to retrieve the OSM tile for. </param>
        /// <returns>Returns the OSM tile.</returns>
        public MapTile GetMapTile(MapTileKey key)
        {
            // Captured from whichever AddOrUpdate delegate runs, so the caller gets the exact task
            // stored in the cache.
            Task<Bitmap>? imageTask = null;
            _mapTileCache.AddOrUpdate(key,
                _ =>
                {
                    imageTask = DownloadTileImageAsync(key);
                    return new(imageTask);
                },
                (_, existing) =>
                {
                    // Restarts the download when the bitmap task was collected, faulted or
                    // cancelled; a running or successful task is reused.
                    if(!existing.TryGetTarget(out imageTask) || imageTask?.IsFaulted == true || imageTask?.IsCanceled == true)
                    {
                        imageTask = DownloadTileImageAsync(key);
                        existing.SetTarget(imageTask);
                    }
                    return existing;
                });

            return new MapTile
            {
                Key = key,
                Image = imageTask
            };
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// Downloads the OSM tile image with the specified key using the configured endpoint.
        /// </summary>
        /// <returns>Returns the bitmap of the downloaded OSM tile image.</returns>
        protected virtual async Task<Bitmap> DownloadTileImageAsync(MapTileKey key)
        {
            // Tile URLs follow the zoom/x/y.png layout of the tile server.
            var requestUri = $"{BaseApiUri}{key.Zoom}/{key.X}/{key.Y}.png";

            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            using var response = await _httpProvider.SendAsync(request).ConfigureAwait(false);
            // Throws on a non-success status, which faults the task so the next GetMapTile retries
            // it.
            response.EnsureSuccessStatusCode();

            await using var tileStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            return new Bitmap(tileStream);
        }

        #endregion
    }
}
