/*
 * Turns one capture into a Word package or a single-page PDF on a stream the caller supplies. Docx
 * zips hand-written XML parts around a PNG copy of the image and adds one paragraph per text line,
 * passing the text through CleanXmlText first. Pdf writes numbered objects byte by byte, records
 * their offsets, and ends with a cross-reference table built from them. When OCR lines are given,
 * it lays invisible text in an embedded font over the JPEG image, with a ToUnicode map, so the
 * page can be searched.
 */
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace TotalScreenCatcher;

internal static class ExportService
{
    // Drops characters that are not valid in XML.
    // Complete surrogate pairs are kept.
    internal static string CleanXmlText(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            var value = text[index];
            // A high surrogate is copied together with the low surrogate after it, and the index
            // skips past both. A surrogate without its partner reaches IsXmlChar, which rejects
            // surrogate code units, so it is dropped.
            if (char.IsHighSurrogate(value) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                builder.Append(value);
                builder.Append(text[++index]);
            }
            else if (XmlConvert.IsXmlChar(value))
                builder.Append(value);
        }
        return builder.ToString();
    }

    public static void Docx(Stream output, Bitmap image, string text, MediaProvenance? provenance = null)
    {
        // leaveOpen is true, so disposing the archive finishes the zip but leaves output open for
        // the caller.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        void Write(string name, string content)
        {
            // Disposing the writer closes the entry before the next CreateEntry call, which Create
            // mode needs because only one entry can be written at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(content);
        }
        Write("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Write("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // Id image1 is the value that a:blip r:embed uses in document.xml, so both sides must
        // change together.
        Write("word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"image1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/capture.png\"/></Relationships>");
        using (var media = zip.CreateEntry("word/media/capture.png").Open()) MediaMetadata.Png(media, image, provenance ?? MediaProvenance.Create("image/png"));
        // The limits are EMUs (914400 per inch), a 6 by 8.5 inch box, and the scale keeps the
        // aspect ratio and also enlarges small images. Example: 1920x1080 gives min(2857.5,
        // 7196.7) = 2857.5, so width 5486400 and height 3086100.
        const double maxWidth = 5486400, maxHeight = 7772400;
        var scale = Math.Min(maxWidth / image.Width, maxHeight / image.Height);
        var width = (long)(image.Width * scale);
        var height = (long)(image.Height * scale);
        // Each LF-separated line loses a trailing CR, is XML-escaped and becomes its own
        // paragraph, and xml:space keeps its spaces. Empty text still yields one empty paragraph.
        var paragraphs = string.Join("", CleanXmlText(text).Split('\n').Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(line.TrimEnd('\r'))}</w:t></w:r></w:p>"));
        // Page size and margins are in twips: 11906 by 16838 is A4, and 720 is half an inch.
        Write("word/document.xml", $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><w:body><w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{width}\" cy=\"{height}\"/><wp:docPr id=\"1\" name=\"Captura\"/><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"0\" name=\"capture.png\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"image1\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{width}\" cy=\"{height}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>{paragraphs}<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"720\" w:right=\"720\" w:bottom=\"720\" w:left=\"720\"/></w:sectPr></w:body></w:document>");
    }

    /// <summary>
    /// A null textLayer gives an image-only page. Otherwise the layer must hold 1 to 10000 lines
    /// with at most 100000 characters in total, checked before any byte is written.
    /// </summary>
    public static void Pdf(Stream output, Bitmap image, MediaProvenance? provenance = null, IReadOnlyList<PdfTextLine>? textLayer = null)
    {
        // Single-page, unencrypted JPEG PDF (DCT) on an A4 page.
        if (textLayer is not null)
        {
            if (textLayer.Count == 0 || textLayer.Count > 10000 ||
                textLayer.Sum(x => (long)x.Text.Length) > 100_000)
                throw new InvalidOperationException(L.T("El texto buscable está vacío o supera el límite permitido."));
        }
        // If cleaning and dropping whitespace-only lines leaves nothing, the method raises the
        // same error as for an empty layer.
        var searchable = textLayer?.Select(x => new PdfTextLine(PdfOcr.Clean(x.Text), x.Bounds))
            .Where(x => !string.IsNullOrWhiteSpace(x.Text)).ToArray();
        if (searchable is not null && searchable.Length == 0)
            throw new InvalidOperationException(L.T("El texto buscable está vacío o supera el límite permitido."));
        if (searchable is not null)
        {
            foreach (var line in searchable)
            {
                var b = line.Bounds;
                // Bounds are image pixels with a top-left origin. They must be finite, positive in
                // size and inside the image, with 0.01 of slack on the right and bottom edges.
                if (new[] { b.X, b.Y, b.Width, b.Height }.Any(v => float.IsNaN(v) || float.IsInfinity(v)) ||
                    b.Width <= 0 || b.Height <= 0 || b.X < 0 || b.Y < 0 || b.Right > image.Width + .01 || b.Bottom > image.Height + .01)
                    throw new InvalidOperationException(L.T("Las posiciones del texto OCR no son válidas."));
            }
        }
        // JPEG has no alpha channel, so the capture is drawn onto a white canvas first, and
        // transparent areas come out white.
        using var jpeg = new Bitmap(image.Width, image.Height);
        using (var jpegGraphics = Graphics.FromImage(jpeg)) { jpegGraphics.Clear(Color.White); jpegGraphics.DrawImageUnscaled(image, 0, 0); }
        using var jpegStream = new MemoryStream();
        jpeg.Save(jpegStream, ImageFormat.Jpeg);
        // offsets[i] is the byte position of object i, and index 0 stands for the free xref entry.
        // Positions are read from output.Position, so the stream must report them and the PDF is
        // taken to start at 0.
        var offsets = new List<long> { 0 };
        void Str(string s) => output.Write(Encoding.ASCII.GetBytes(s));
        void Obj(int id, string content)
        {
            // Ids must be written in order 1, 2, 3 and so on, so that each id equals its index in
            // offsets.
            if (id != offsets.Count) throw new InvalidOperationException();
            offsets.Add(output.Position);
            Str($"{id} 0 obj\n{content}\nendobj\n");
        }
        void Stream(int id, byte[] bytes, string attributes = "")
        {
            if (id != offsets.Count) throw new InvalidOperationException();
            offsets.Add(output.Position);
            Str($"{id} 0 obj\n<< /Length {bytes.Length} {attributes} >>\nstream\n");
            output.Write(bytes);
            Str("\nendstream\nendobj\n");
        }
        Str("%PDF-1.4\n");
        if (searchable is not null)
            using (var license = typeof(ExportService).Assembly.GetManifestResourceStream("PDF.GlyphLess.License.txt")!)
            using (var reader = new StreamReader(license))
            {
                Str("% Embedded GlyphLessFont: Tesseract project; Apache License 2.0\n");
                foreach (var notice in reader.ReadToEnd().Replace("\r", "").Split('\n')) Str($"% {notice}\n");
            }
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im0 4 0 R >> " +
            (searchable is null ? "" : "/Font << /Focr 7 0 R >> ") + ">> /Contents 5 0 R >>");
        Stream(4, jpegStream.ToArray(), $"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode");
        const double pageWidth = 595, pageHeight = 842, margin = 24;
        // The image is centred in the A4 page, 595 by 842 points, inside a 24-point margin.
        // Example: 1920x1080 gives scale min(547/1920, 794/1080) ≈ 0.2849, a drawn size of 547 by
        // 307.69, offsetX 24 and offsetY ≈ 267.16.
        var scale = Math.Min((pageWidth - 2 * margin) / image.Width, (pageHeight - 2 * margin) / image.Height);
        var drawnWidth = image.Width * scale;
        var drawnHeight = image.Height * scale;
        var offsetX = (pageWidth - drawnWidth) / 2;
        var offsetY = (pageHeight - drawnHeight) / 2;
        var content = new StringBuilder(FormattableString.Invariant(
            $"q {drawnWidth:0.######} 0 0 {drawnHeight:0.######} {offsetX:0.######} {offsetY:0.######} cm /Im0 Do Q\n"));
        // Each distinct code point gets a two-byte code from 1 upward in first-seen order. Code 0
        // stays unused, and assignment stops at 0xFFFE.
        var glyphIds = new Dictionary<int, int>();
        if (searchable is not null)
        {
            foreach (var line in searchable)
            {
                var runes = Enumerable.Range(0, line.Text.Length).Where(i => !char.IsLowSurrogate(line.Text, i)).Select(i => new { Value = char.ConvertToUtf32(line.Text, i) }).ToArray();
                var hex = new StringBuilder();
                foreach (var rune in runes)
                {
                    if (!glyphIds.TryGetValue(rune.Value, out var id))
                    {
                        id = glyphIds.Count + 1;
                        if (id > 0xfffe) throw new InvalidOperationException(L.T("El texto buscable está vacío o supera el límite permitido."));
                        glyphIds.Add(rune.Value, id);
                    }
                    // Identity-H reads two bytes per character, so each code is four hex digits.
                    // Example: "AB" seen first gives <00010002>.
                    hex.Append(id.ToString("X4", CultureInfo.InvariantCulture));
                }
                // The font size equals the box height in points. The glyph default width is 500
                // units, half an em, so Tz = 100 · width / (runes · fontSize / 2) stretches the
                // run to the box width. Example: a 100x20 pixel box with 10 runes at scale 0.5
                // gives fontSize 10 and Tz 100. The y value flips the box bottom because PDF y
                // grows upward.
                var fontSize = line.Bounds.Height * scale; var horizontal = 200f * line.Bounds.Width * scale / (runes.Length * fontSize);
                var x = offsetX + line.Bounds.X * scale; var y = offsetY + (image.Height - line.Bounds.Bottom) * scale;
                // Rendering mode 3 draws the text invisibly, so it stays searchable over the
                // image.
                content.Append(FormattableString.Invariant($"BT /Focr {fontSize:0.#########} Tf 3 Tr {horizontal:0.#########} Tz 1 0 0 1 {x:0.#########} {y:0.#########} Tm <{hex}> Tj ET\n"));
            }
        }
        Stream(5, Encoding.ASCII.GetBytes(content.ToString()));
        provenance ??= MediaProvenance.Create("application/pdf");
        Obj(6, $"<< /Creator ({provenance.Software}) /Producer ({provenance.Software}) /CreationDate (D:{provenance.CreatedUtc:yyyyMMddHHmmss}Z) /Subject (Capture ID: {provenance.Id}) >>");
        if (searchable is not null)
        {
            Obj(7, "<< /Type /Font /Subtype /Type0 /BaseFont /GlyphLessFont /Encoding /Identity-H /DescendantFonts [8 0 R] /ToUnicode 11 0 R >>");
            Obj(8, "<< /Type /Font /Subtype /CIDFontType2 /BaseFont /GlyphLessFont /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor 9 0 R /DW 500 /CIDToGIDMap 12 0 R >>");
            Obj(9, "<< /Type /FontDescriptor /FontName /GlyphLessFont /Flags 5 /FontBBox [0 0 500 1000] /ItalicAngle 0 /Ascent 1000 /Descent 0 /CapHeight 1000 /StemV 80 /FontFile2 10 0 R >>");
            using var font = typeof(ExportService).Assembly.GetManifestResourceStream("PDF.GlyphLess.ttf")!; using var fontData = new MemoryStream(); font.CopyTo(fontData); Stream(10, fontData.ToArray(), $"/Length1 {fontData.Length}");
            var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /TSCUnicode def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // Each code maps to its UTF-16BE text, with 100 entries per bfchar block, the CMap
            // per-block limit. Example: code 1 for 'A' gives <0001> <0041>, and code points above
            // U+FFFF become eight hex digits.
            foreach (var chunk in glyphIds.Chunk(100))
            {
                cmap.Append(chunk.Length + " beginbfchar\n"); foreach (var item in chunk) cmap.Append($"<{item.Value:X4}> <{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(item.Key)))}>\n"); cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            Stream(11, Encoding.ASCII.GetBytes(cmap.ToString()));
            // The map holds two zero bytes for every code from 0 to the highest assigned one, so
            // every code maps to glyph 0. It is zlib-compressed to match /FlateDecode.
            using var raw = new MemoryStream(); using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true)) z.Write(new byte[(glyphIds.Count + 1) * 2]);
            Stream(12, raw.ToArray(), "/Filter /FlateDecode");
        }
        // Each xref line is 20 bytes: a 10-digit offset, generation 00000, n, and a space with LF.
        var xref = output.Position;
        Str($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1)) Str($"{offset:0000000000} 00000 n \n");
        Str($"trailer\n<< /Size {offsets.Count} /Root 1 0 R /Info 6 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
