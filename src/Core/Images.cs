using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace PribeVo.Core;

/// <summary>Store and library pictures, kept in Paths.Cache so they load once.</summary>
public static class Images
{
    /// <summary>The picture decoded at width pixels, frozen for any thread; null for no url or any failure.</summary>
    public static async Task<BitmapImage> Load(string url, int width)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            string file = Path.Combine(Paths.Cache, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant());
            byte[] data;
            if (File.Exists(file)) data = await File.ReadAllBytesAsync(file);
            else
            {
                data = await Api.Http.GetByteArrayAsync(url);
                Directory.CreateDirectory(Paths.Cache);
                await File.WriteAllBytesAsync(file, data);
            }
            return await Task.Run(() =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = width;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                return image;
            });
        }
        catch (Exception e)
        {
            Log.Write("image " + url + ": " + e.Message);
            return null;
        }
    }
}
