using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Eto.Drawing;
using ShalePlugin.Auth;
using ShalePlugin.Core;

namespace ShalePlugin.Projects
{
    // Fetches an asset's thumbnail through the storage read endpoint and decodes it
    // into an Eto <see cref="Bitmap"/> for display on the Project tab's asset cards. Fetches are
    // cached per asset id and de-duplicated while in flight so re-rendering the list never
    // re-downloads. Failures cache a grey placeholder, so a missing or undecodable
    // thumbnail degrades to a uniform blank tile rather than retrying every render.
    public class ShaleAssetThumbnailCache
    {
        private readonly ShaleHttpClient _shaleHttpClient;

        private readonly Dictionary<string, Bitmap> _cache = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, Task<Bitmap>> _pending = new Dictionary<string, Task<Bitmap>>();
        private int _clearCount;

        public ShaleAssetThumbnailCache(HttpClient httpClient)
        {
            _shaleHttpClient = new ShaleHttpClient(httpClient);
        }

        /// <summary>
        /// A cached entry may be null when even the placeholder could not be built; it is returned
        /// as is and never refetched until Clear.
        /// </summary>
        public Task<Bitmap> GetThumbnailAsync(string serverUrl, string token, ShaleAsset asset)
        {
            if (_cache.TryGetValue(asset.Id, out Bitmap cached))
            {
                return Task.FromResult(cached);
            }

            // Checked after _cache, so concurrent requests for an asset still downloading share
            // one task instead of starting a second fetch.
            if (_pending.TryGetValue(asset.Id, out Task<Bitmap> inFlight))
            {
                return inFlight;
            }

            Task<Bitmap> task = FetchAndCacheAsync(serverUrl, token, asset);
            _pending[asset.Id] = task;
            return task;
        }

        /// <summary>
        /// Drops every cached bitmap and in-flight entry, so the next request for any asset
        /// downloads again.
        /// </summary>
        public void Clear()
        {
            _clearCount++;
            _cache.Clear();
            _pending.Clear();
        }

        private Task<byte[]> FetchThumbnailBytesAsync(string serverUrl, string token, string organisationId, string thumbnailPath)
        {
            return _shaleHttpClient.FetchStorageBytesAsync(serverUrl, token, organisationId, thumbnailPath);
        }

        private async Task<Bitmap> FetchAndCacheAsync(string serverUrl, string token, ShaleAsset asset)
        {
            int clearCount = _clearCount;
            Bitmap bitmap;
            try
            {
                // An asset with no thumbnail path gets the placeholder without any request.
                byte[] bytes = string.IsNullOrEmpty(asset.ThumbnailPath)
                    ? null
                    : await FetchThumbnailBytesAsync(serverUrl, token, asset.OrganisationId, asset.ThumbnailPath);
                bitmap = bytes == null ? CreatePlaceholderBitmap() : DecodeBitmap(bytes);
            }
            catch (Exception)
            {
                // Building the placeholder can itself throw; null is then cached, so callers must
                // handle a null bitmap.
                try
                {
                    bitmap = CreatePlaceholderBitmap();
                }
                catch (Exception)
                {
                    bitmap = null;
                }
            }

            // A download that outlived a Clear neither refills the cache nor drops a newer pending
            // entry.
            if (clearCount != _clearCount)
            {
                return bitmap;
            }

            // Failures are cached like successes, so an asset is not retried until Clear.
            _cache[asset.Id] = bitmap;
            _pending.Remove(asset.Id);
            return bitmap;
        }

        private static Bitmap DecodeBitmap(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return new Bitmap(stream);
            }
        }

        // A plain flat-grey tile shown when the asset has no usable thumbnail: there is no
        // thumbnail path, the fetch fails, or decoding fails — so missing previews stay
        // uniform blank tiles rather than erroring.
        private static Bitmap CreatePlaceholderBitmap()
        {
            // A fixed 64 by 64 tile.
            Bitmap bitmap = new Bitmap(64, 64, PixelFormat.Format32bppRgba);
            using (Graphics graphics = new Graphics(bitmap))
            {
                graphics.Clear(ShaleStyle.Colors.Border);
            }

            return bitmap;
        }
    }
}
