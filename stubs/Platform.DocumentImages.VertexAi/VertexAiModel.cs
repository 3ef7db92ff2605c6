// Plain stand-in for the Vertex AI model, which cannot be reached here. It answers with the text
// that the image carries in a PNG tEXt chunk with the keyword "Comment"; it reads neither the
// prompt nor the schema, and an image with no such chunk gives a failed result.
using System.Buffers.Binary;
using System.Text;
using Platform.DocumentImages.VertexAi.Common;
using Platform.DocumentImages.VertexAi.ProcessPrompt;

namespace Platform.DocumentImages.VertexAi;

internal static class VertexAiModel
{
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static Result GenerateContent(byte[] image, PromptConfiguration configuration)
    {
        if (!image.AsSpan().StartsWith(PngSignature))
            return new Result(false, "Stand-in model: the image is not a PNG.");

        // Each chunk: 4-byte big-endian length, 4-byte type, data, 4-byte CRC.
        for (var offset = PngSignature.Length; offset + 8 <= image.Length;)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(offset));
            var type = Encoding.ASCII.GetString(image, offset + 4, 4);
            var dataStart = offset + 8;
            if (length < 0 || dataStart + length > image.Length)
                break;

            if (type == "tEXt")
            {
                // tEXt data: Latin-1 keyword, a zero byte, Latin-1 text.
                var data = image.AsSpan(dataStart, length);
                var separator = data.IndexOf((byte)0);
                if (separator > 0 && Encoding.Latin1.GetString(data[..separator]).Equals("Comment", StringComparison.OrdinalIgnoreCase))
                    return new Result(true, Encoding.Latin1.GetString(data[(separator + 1)..]));
            }

            offset = dataStart + length + 4;
        }

        return new Result(false, "Stand-in model: the image carries no PNG tEXt \"Comment\" chunk to answer with.");
    }
}
