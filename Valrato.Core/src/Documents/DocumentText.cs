using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Valrato.Core.Documents;

/// Shared extractor for the universal Documents feature: context
/// documents attached to an agent and recorded / imported meetings both run
/// through here. Office Open XML and PDF are read in-process
/// (PdfPig, System.IO.Compression), so no Office install and no child process.
public static partial class DocumentText
{
    public static readonly string[] Extensions =
        [".pdf", ".docx", ".pptx", ".xlsx", ".txt", ".md", ".csv",
         ".json", ".html", ".htm", ".xml", ".log"];

    /// <summary>
    /// Yields "*.pdf;*.docx;…" in the same order as Extensions.
    /// </summary>
    public static string FilterPattern => string.Join(
        ";", Extensions.Select(e => "*" + e));

    /// Upper bound on the meeting text handed on for one summary.
    public const int MaxMeetingChars = 600_000;

    /// <summary>
    /// A path with no extension gives an empty string, which is never listed, so it is unsupported;
    /// lowering makes ".PDF" match.
    /// </summary>
    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// Throws DocumentReadException with a classified key the UI maps
    /// to a readable message. A .pdf with no text at all is a scanned image
    /// (only OCR gets the words out); an entirely empty result is
    /// rejected rather than handed to the model as "no content".
    public static string Read(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Checked before opening, so an unsupported file is never opened.
        if (!Extensions.Contains(ext))
            throw new DocumentReadException("unsupported");
        string text;
        try
        {
            using FileStream stream = File.OpenRead(path);
            text = Read(stream, ext);
        }
        catch (DocumentReadException)
        {
            // Keeps an already classified key from being relabelled "unreadable" by the catch-all
            // below.
            throw;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new DocumentReadException("unreadable");
        }
        catch (Exception e) when (e.GetType().Name.Contains("Encrypted", StringComparison.Ordinal))
        {
            // PdfPig's PdfDocumentEncryptedException: the file needs a password.
            throw new DocumentReadException("protected");
        }
        catch (Exception)
        {
            throw new DocumentReadException("unreadable");
        }
        // Tidy runs before the length check, so whitespace-only text counts as empty.
        text = Tidy(text);
        if (text.Length == 0)
            throw new DocumentReadException(ext == ".pdf" ? "scanned" : "empty");
        return text;
    }

    /// Reads an already opened stream, such as a zip entry, without a temp
    /// file; the extension picks the format.
    public static string Read(Stream stream, string extension)
    {
        // The extension is expected lower-case with its dot; ".PDF" here would fall through to the
        // plain-text branch.
        string text = extension switch
        {
            ".pdf" => ReadPdf(stream),
            ".docx" => ReadZipXml(stream, n => n == "word/document.xml" ||
                Regex.IsMatch(n, @"^word/(header|footer|footnotes)\d*\.xml$"), "p"),
            ".pptx" => ReadZipXml(stream, n => SlideName().IsMatch(n), "p", SlideOrder),
            ".xlsx" => ReadXlsx(stream),
            ".html" or ".htm" => StripHtml(new StreamReader(stream).ReadToEnd()),
            // .txt .md .csv .json .xml .log and anything else IsSupported
            // lets through: the file is its own text.
            _ => new StreamReader(stream, Encoding.UTF8, true).ReadToEnd(),
        };
        return text;
    }

    /// PdfPig's content-order extractor, not the word extractor: slide decks
    /// and flyers are exactly the documents whose reading order is not raster
    /// geometry.
    private static string ReadPdf(Stream stream)
    {
        using PdfDocument pdf = PdfDocument.Open(stream);
        var text = new StringBuilder();
        foreach (UglyToad.PdfPig.Content.Page page in pdf.GetPages())
        {
            // ReadPdf's emptiness check strips exactly this marker shape, so the two must change
            // together.
            text.Append("[Page ").Append(page.Number).AppendLine("]");
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
        }
        // A PDF with no embedded text yields only these "[Page N]" separators
        // with nothing between them. That gets the same treatment as a scan:
        // strip the separators and require something actually to remain.
        string result = text.ToString();
        // Two blank pages give "[Page 1]\n\n[Page 2]\n\n"; with the markers removed no letter or
        // digit is left, so "" is returned and Read reports "scanned".
        return Regex.Replace(result, @"\[Page \d+\]", "").Any(char.IsLetterOrDigit)
            ? result : "";
    }

    /// OOXML documents: the words live in XML text nodes, not the zip's
    /// deflated bytes, so the container has to be unwrapped before anything
    /// reads them.
    private static string ReadZipXml(
        Stream stream, Func<string, bool> include, string paragraph,
        Comparison<string>? order = null)
    {
        // This constructor closes the caller's stream when the archive is disposed.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        List<string> names = archive.Entries.Select(e => e.FullName)
                                     .Where(include).ToList();
        if (order != null) names.Sort(order);

        var text = new StringBuilder();
        foreach (string name in names)
        {
            // Slide numbers are what let an answer be cited to a slide.
            if (order != null)
                text.Append("[Slide ").Append(SlideNumber(name)).AppendLine("]");
            using Stream xml = archive.GetEntry(name)!.Open();
            // Each part adds a closing line break, so the next slide marker starts on its own
            // line.
            AppendXmlText(xml, paragraph, text);
        }
        return text.ToString();
    }

    /// `<a:t>`/`<w:t>` text extraction in document order. Every paragraph
    /// element's close ends a line, `<w:br/>` ends a line and `<w:tab/>` adds
    /// a tab, and every part's end ends a line, so slide N+1's first word
    /// never glues onto slide N's last.
    private static void AppendXmlText(Stream xml, string paragraph,
                                     StringBuilder text)
    {
        // A DOCTYPE makes the reader throw, which Read(path) reports as "unreadable".
        using var reader = XmlReader.Create(
            xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        // Set when the reader already stands on a node that is still to be handled.
        bool pending = false;
        while (pending || reader.Read())
        {
            pending = false;
            // An empty <t/> carries no text and is left to the switch, which ignores it.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "t"
                && !reader.IsEmptyElement)
            {
                // One pull reads a run's whole inner text and leaves the
                // reader on the node after the text's end tag, so a paragraph
                // close right there is handled here, and any other node, such
                // as a <w:br/> in the same run, on the next pass.
                text.Append(reader.ReadElementContentAsString());
                if (reader.NodeType == XmlNodeType.EndElement
                    && reader.LocalName == paragraph)
                    text.AppendLine();
                else
                    pending = true;
                continue;
            }
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Matched by local name only, so both w:br and a:br end a line.
                    if (reader.LocalName == "tab") text.Append('\t');
                    else if (reader.LocalName == "br") text.AppendLine();
                    break;
                case XmlNodeType.EndElement:
                    if (reader.LocalName == paragraph) text.AppendLine();
                    break;
            }
        }
        text.AppendLine();
    }

    /// Cells resolve through the shared-string table (`t="s"`), typed values
    /// pass through as-is, calculated cells keep their cached result — that
    /// cache is what makes a formula-heavy table legible.
    private static string ReadXlsx(Stream stream)
    {
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // With no shared-string table the list stays empty, so every "s" cell fails the range
        // check and keeps its raw index.
        List<string> strings = [];
        ZipArchiveEntry? table = archive.GetEntry("xl/sharedStrings.xml");
        if (table != null)
        {
            using Stream xml = table.Open();
            using var reader = XmlReader.Create(
                xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var item = new StringBuilder();
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    // A rich-text item spreads its text over several <t> runs; all of them go into
                    // one entry, because a cell's index counts <si> items, not runs.
                    case XmlNodeType.Element when reader.LocalName == "si":
                    {
                        item.Clear();
                        break;
                    }
                    case XmlNodeType.Element when reader.LocalName == "t"
                        && !reader.IsEmptyElement:
                    {
                        // A string item's text reads as one pull, same as the
                        // word runs.
                        item.Append(reader.ReadElementContentAsString());
                        // The reader may now stand on the item's `</si>`:
                        // close the item here, as the loop will step past it.
                        if (reader.NodeType == XmlNodeType.EndElement
                            && reader.LocalName == "si")
                            strings.Add(item.ToString());
                        break;
                    }
                    // Otherwise the item closes on its own `</si>`.
                    case XmlNodeType.EndElement when reader.LocalName == "si":
                        strings.Add(item.ToString());
                        break;
                }
            }
        }

        var text = new StringBuilder();
        // Worksheet order is numeric, not by name.
        List<string> sheets = [.. archive.Entries.Select(e => e.FullName)
                                  .Where(n => SheetName().IsMatch(n))];
        sheets.Sort(SheetOrder);
        foreach (string sheet in sheets)
        {
            // The label is the number in the part name, such as "sheet3" giving "[Sheet 3]", not
            // the sheet's title.
            text.Append("[Sheet ").Append(SheetName().Match(sheet).Groups[1].Value).AppendLine("]");
            using Stream xml =
                archive.GetEntry(sheet)!.Open();
            using var reader = XmlReader.Create(
                xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var row = new List<string>();
            void FlushRow()
            {
                // A row with no values writes nothing; cells join as "Q1 | 1200".
                if (row.Count > 0) text.AppendLine(string.Join(" | ", row));
                row.Clear();
            }
            string? cellType = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
                {
                    // Reset at every cell, so a cell with no t attribute gets null and keeps its
                    // value as written.
                    cellType = reader.GetAttribute("t");
                    continue;
                }
                if (reader.NodeType == XmlNodeType.Element
                    && reader.LocalName is "v" or "t" && !reader.IsEmptyElement)
                {
                    string value = reader.ReadElementContentAsString();
                    // Shared-string cells carry an index, trusted only when it
                    // is in range; other cells carry their value.
                    row.Add(cellType == "s" && int.TryParse(value, out int i)
                            && i < strings.Count ? strings[i] : value);
                    // The reader may now stand on the row's `</row>`: close
                    // the row here, after recording the cell.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row")
                        FlushRow();
                    continue;
                }
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row")
                    FlushRow();
            }
        }
        return text.ToString();
    }

    private static string StripHtml(string html)
    {
        // script/style content is code, not prose, whatever the document does
        // with it.
        html = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ",
                             RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Block ends become newlines before the remaining tags turn into spaces, so paragraphs
        // stay separate.
        html = Regex.Replace(html, @"<(br|/p|/div|/li|/h\d|/tr)[^>]*>", "\n",
                             RegexOptions.IgnoreCase);
        // Decoding comes after tag removal, so an encoded "&lt;b&gt;" survives as text instead of
        // being stripped as a tag.
        return System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
    }

    internal static string Tidy(string text)
    {
        // CRLF must be replaced before a lone CR, or every CRLF would become two newlines.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\0', ' ');
        // Tabs from <w:tab/> and non-breaking spaces collapse to single spaces.
        text = Regex.Replace(text, @"[ \t\u00A0]+", " ");
        text = Regex.Replace(text, @" ?\n ?", "\n");
        // Five newlines become two, so there is never more than one blank line in a row.
        text = Regex.Replace(text, @"\n{3,}", "\n\n");
        return text.Trim();
    }

    [GeneratedRegex(@"^ppt/slides/slide(\d+)\.xml$")] private static partial Regex SlideName();
    [GeneratedRegex(@"^xl/worksheets/sheet(\d+)\.xml$")] private static partial Regex SheetName();

    /// <summary>
    /// Only called with names that already matched SlideName, so the parse has digits to read.
    /// </summary>
    private static int SlideNumber(string name) => int.Parse(SlideName().Match(name).Groups[1].Value);
    private static int SlideOrder(string a, string b) => SlideNumber(a).CompareTo(SlideNumber(b));
    private static int SheetOrder(string a, string b) =>
        int.Parse(SheetName().Match(a).Groups[1].Value).CompareTo(
            int.Parse(SheetName().Match(b).Groups[1].Value));
}
