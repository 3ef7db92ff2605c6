/*
 * Serves one fixed PNG over HTTP on a free loopback port, so that the model handler can download
 * an image whose embedded text is the reply to return. The constructor finds a free port, starts
 * an HttpListener on it, and answers every request with the same bytes in a background loop until
 * Dispose closes the listener. MakePng builds a valid 1x1 greyscale image by hand, and WriteChunk
 * computes each chunk's CRC-32 bit by bit.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Platform.DocumentImages.App.IntegrationTests.Viewer.Tests;

/// <summary>
/// Serves, on 127.0.0.1, a 1x1 PNG made here whose tEXt "Comment" chunk carries the given reply.
/// </summary>
public sealed class PngServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public PngServer(string reply)
    {
        // Binding port 0 lets the operating system choose a free port, which is read back and then
        // released for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/image.png";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        var png = MakePng(reply);
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                context.Response.ContentType = "image/png";
                await context.Response.OutputStream.WriteAsync(png);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    private static byte[] MakePng(string reply)
    {
        // The zlib stream is disposed at the end of its using statement, before pixels.ToArray, so
        // that all compressed bytes are flushed.
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal))
            zlib.Write([0, 128]); // filter byte, one grey pixel
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR data: width 1 and height 1 as big-endian values, bit depth 8, colour type 0
        // (greyscale), then default compression, filter and no interlace.
        WriteChunk(png, "IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0]);
        WriteChunk(png, "IDAT", pixels.ToArray());
        // Keyword "Comment", a zero byte, then the reply in Latin-1, which is the layout the model
        // handler searches for.
        WriteChunk(png, "tEXt", Encoding.Latin1.GetBytes("Comment\0" + reply));
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(BigEndian((uint)data.Length));
        png.Write(typeAndData);
        // Standard CRC-32 with the reflected polynomial 0xEDB88320, run over the type and data but
        // not the length, as PNG requires; it starts from all ones and is complemented at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeAndData)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        png.Write(BigEndian(~crc));
    }

    /// <summary>
    /// For example, 13 gives the bytes 0, 0, 0, 13.
    /// </summary>
    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
