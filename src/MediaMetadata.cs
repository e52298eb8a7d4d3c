using System.Drawing.Imaging;
using System.IO.Hashing;
using System.Text;

namespace TotalScreenCatcher;

/// <summary>
/// Who made a capture and when; Software has no parentheses, since ExportService puts it into a
/// PDF string.
/// </summary>
internal sealed record MediaProvenance(string Id, DateTimeOffset CreatedUtc, string Software, string MediaType)
{
    public static MediaProvenance Create(string mediaType) => new(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "Total Screen Catcher " + ProductInfo.Version, mediaType);
}

internal static class MediaMetadata
{
    /// <summary>
    /// The image as PNG, with tEXt chunks for the software, the creation time and the capture id
    /// right after IHDR.
    /// </summary>
    public static void Png(Stream output, Image image, MediaProvenance provenance)
    {
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        var bytes = png.ToArray();
        // The 8-byte signature and the 25-byte IHDR chunk always come first.
        output.Write(bytes, 0, 33);
        foreach (var (keyword, text) in new[] { ("Software", provenance.Software), ("Creation Time", provenance.CreatedUtc.ToString("R")), ("Capture ID", provenance.Id) })
        {
            var chunk = Encoding.GetEncoding(28591).GetBytes("tEXt" + keyword + "\0" + text);
            output.Write(BigEndian((uint)chunk.Length - 4));
            output.Write(chunk);
            output.Write(BigEndian(Crc32.HashToUInt32(chunk)));
        }
        output.Write(bytes, 33, bytes.Length - 33);
    }
    static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

internal static class ClipboardImage
{
    /// <summary>
    /// The bitmap, and beside it the PNG with the provenance; the clipboard keeps its own copy of
    /// the image.
    /// </summary>
    public static void Copy(Image image, MediaProvenance provenance)
    {
        var data = new DataObject();
        data.SetImage(new Bitmap(image));
        var png = new MemoryStream();
        MediaMetadata.Png(png, image, provenance);
        data.SetData("PNG", false, png);
        Clipboard.SetDataObject(data, true);
    }
}
