/*
 * Tests DocumentText.Read on files written to temp directories. The inputs are plain text, HTML,
 * Word, PowerPoint and Excel packages built as minimal zips, and PDFs built with PdfPig. Save, Zip
 * and Pdf produce them; the last test checks that each failure surfaces as a DocumentReadException
 * with a reason code.
 */
using System.IO.Compression;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Valrato.Core.Documents;

namespace Valrato.Tests;

public class DocumentTextTests
{
    /// <summary>
    /// Each file gets its own temp directory, so the fixed name never collides.
    /// </summary>
    private static string Save(string extension, byte[] content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "file" + extension);
        File.WriteAllBytes(path, content);
        return path;
    }

    private static string Save(string extension, string content) => Save(extension, System.Text.Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// The archive is disposed before ToArray, because disposing it writes the zip's central
    /// directory.
    /// </summary>
    private static byte[] Zip(params (string Name, string Xml)[] parts)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// With null, the page has no text at all, which is the case Read reports as scanned.
    /// </summary>
    private static byte[] Pdf(string? text)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Helvetica is a standard 14 font, so no font file has to be embedded.
        if (text is not null)
            page.AddText(text, 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        return builder.Build();
    }

    private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
    private const string A = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";

    [Fact]
    public void Reads_plain_text_and_html()
    {
        // Runs of blank lines collapse to one, repeated spaces collapse to one, and trailing
        // whitespace is dropped.
        Assert.Equal("Line one\n\nLine two", DocumentText.Read(Save(".txt", "Line one\r\n\r\n\r\n\r\nLine   two\r\n")));
        // Entities are decoded, script content is dropped, and each paragraph becomes its own
        // line.
        Assert.Equal("Hello & welcome\nBye",
            DocumentText.Read(Save(".html", "<p>Hello &amp; welcome</p><script>alert(1)</script><p>Bye</p>")));
    }

    [Fact]
    public void Reads_word_paragraphs_tabs_and_headers()
    {
        // styles.xml also holds a w:t, so its absence from the output shows that only content
        // parts are read.
        var docx = Zip(
            ("word/document.xml", $"<w:document {W}><w:body><w:p><w:r><w:t>First</w:t></w:r><w:r><w:tab/><w:t>part</w:t></w:r></w:p><w:p><w:r><w:t>Second</w:t><w:br/><w:t>line</w:t><w:tab/><w:t>end</w:t></w:r></w:p></w:body></w:document>"),
            ("word/header1.xml", $"<w:hdr {W}><w:p><w:r><w:t>Header</w:t></w:r></w:p></w:hdr>"),
            ("word/styles.xml", $"<w:styles {W}><w:t>not text</w:t></w:styles>"));

        var text = DocumentText.Read(Save(".docx", docx));

        // Tabs become spaces, and w:br and paragraph ends become newlines.
        Assert.Contains("First part\nSecond\nline end", text);
        Assert.Contains("Header", text);
        Assert.DoesNotContain("not text", text);
    }

    [Fact]
    public void Reads_slides_in_numeric_order()
    {
        string Slide(string words) => $"<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" {A}><a:p><a:r><a:t>{words}</a:t></a:r></a:p></p:sld>";
        // slide10 is added before slide2, so the output proves slides are sorted by number, not by
        // name or entry order.
        var pptx = Zip(("ppt/slides/slide10.xml", Slide("Ten")), ("ppt/slides/slide2.xml", Slide("Two")));

        Assert.Equal("[Slide 2]\nTwo\n\n[Slide 10]\nTen", DocumentText.Read(Save(".pptx", pptx)));
    }

    [Fact]
    public void Reads_sheets_through_the_shared_strings()
    {
        // The second shared string joins two runs into Revenue, index 9 has no shared string and
        // stays as 9, and sheet1 uses an inline string; cells join with a pipe.
        var xlsx = Zip(
            ("xl/sharedStrings.xml", "<sst><si><t>Quarter</t></si><si><r><t>Reve</t></r><r><t>nue</t></r></si></sst>"),
            ("xl/worksheets/sheet2.xml", "<worksheet><sheetData><row><c t=\"s\"><v>0</v></c><c t=\"s\"><v>1</v></c></row><row><c><v>1200</v></c><c t=\"s\"><v>9</v></c></row></sheetData></worksheet>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c t=\"inlineStr\"><is><t>First sheet</t></is></c></row></sheetData></worksheet>"));

        Assert.Equal("[Sheet 1]\nFirst sheet\n[Sheet 2]\nQuarter | Revenue\n1200 | 9", DocumentText.Read(Save(".xlsx", xlsx)));
    }

    [Fact]
    public void Reads_pdf_text_by_page()
    {
        var text = DocumentText.Read(Save(".pdf", Pdf("Quarterly revenue grew")));
        Assert.StartsWith("[Page 1]", text);
        Assert.Contains("Quarterly revenue grew", text);
    }

    [Fact]
    public void Classifies_what_it_cannot_read()
    {
        string Reason(string path) => Assert.Throws<DocumentReadException>(() => DocumentText.Read(path)).Reason;

        Assert.Equal("unsupported", Reason(Save(".exe", "MZ")));
        Assert.Equal("empty", Reason(Save(".txt", " \r\n\t ")));
        // A PDF with no text is classified as scanned, not empty.
        Assert.Equal("scanned", Reason(Save(".pdf", Pdf(null))));
        // An empty password does not match this /U entry, so the file needs a password.
        Assert.Equal("protected", Reason(Save(".pdf", "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n"
            + "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >> endobj\n"
            + $"4 0 obj << /Filter /Standard /V 1 /R 2 /O <{new string('1', 64)}> /U <{new string('2', 64)}> /P -4 >> endobj\n"
            + $"trailer << /Root 1 0 R /Size 5 /Encrypt 4 0 R /ID [<{new string('3', 32)}> <{new string('3', 32)}>] >>\n%%EOF\n")));
        // A .docx that is not a zip and a missing file both become unreadable.
        Assert.Equal("unreadable", Reason(Save(".docx", "this is no zip")));
        Assert.Equal("unreadable", Reason(Path.Combine(Path.GetTempPath(), "missing-file.txt")));
    }
}
