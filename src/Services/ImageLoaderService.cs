/*
 * Downloads an image from an absolute URL and decodes it into an Avalonia bitmap, returning null
 * instead of throwing when the URL is bad or download or decoding fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

public class ImageLoaderService : IImageLoaderService
{
    /// <summary>
    /// One static client is shared by every call.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    public async Task<Bitmap?> LoadImageFromUrlAsync(string url)
    {
        // Blank or relative strings return null before any network request.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        try
        {
            using var ms = new MemoryStream(await HttpClient.GetByteArrayAsync(url));

            return new Bitmap(ms);
        }
        catch (HttpRequestException httpEx)
        {
            Console.WriteLine($"Error loading image from {url}: {httpEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing image from {url}: {ex.Message}");
            return null;
        }
    }
}
