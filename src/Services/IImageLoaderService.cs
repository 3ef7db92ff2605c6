/*
 * Fetches the image at a URL as a bitmap; an unreachable address gives null.
 */
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Services;

public interface IImageLoaderService
{
    Task<Bitmap?> LoadImageFromUrlAsync(string url);
}
