/*
 * Text out of office documents, as UTF-8 with LF line ends: a .docx gives its paragraphs, a .xlsx
 * its first worksheet as tab-separated rows (tabs inside cells become spaces unless raw), a .pdf
 * its pages' text (PdfPig). The text is extracted when the stream is opened.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace SolneRel.Core.Documents;

public static class OfficeText
{
    /// <summary>
    /// Namespace URIs of the SpreadsheetML and WordprocessingML parts and of relationship ids; the
    /// part readers skip every node outside the namespace they match on.
    /// </summary>
    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>The document's text as a UTF-8 stream; <paramref name="progress"/> gets the fraction done (0..1).</summary>
    public static Stream OpenStream(string path, OfficeKind kind, bool raw, Action<double> progress)
    {
        // The whole text is gathered in memory before the stream is created, so the caller reads a
        // finished buffer.
        var text = new StringBuilder();
        switch (kind)
        {
            case OfficeKind.Docx: Docx(path, text, progress); break;
            case OfficeKind.Xlsx: Xlsx(path, raw, text, progress); break;
            case OfficeKind.Pdf: Pdf(path, text, progress); break;
            default: throw new ArgumentOutOfRangeException(nameof(kind));
        }
        // The docx and xlsx readers cap their own reports at 0.99, so for them only this call
        // reports completion.
        progress(1.0);
        // The stream is read-only and holds the text encoded as UTF-8 without a BOM.
        return new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()), writable: false);
    }

    private static void Docx(string path, StringBuilder text, Action<double> progress)
    {
        using var zip = ZipFile.OpenRead(path);
        // A zip without the main document part is refused rather than read as empty text.
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("not a word document: " + path);
        using var stream = entry.Open();
        using var xml = XmlReader.Create(stream);
        // Progress compares the characters appended with the uncompressed XML size. This is a
        // rough estimate, since markup makes the XML larger than its text. Max(1, …) keeps an
        // empty entry from dividing by zero.
        long total = Math.Max(1, entry.Length);
        while (xml.Read())
        {
            if (xml.NamespaceURI != WordNs) continue;
            // Text runs are appended as they are, tab elements become tabs, and break elements
            // become LF; the end of each paragraph closes its line.
            if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "t") text.Append(xml.ReadElementContentAsString());
            else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "tab") text.Append('\t');
            else if (xml.NodeType == XmlNodeType.Element && xml.LocalName is "br" or "cr") text.Append('\n');
            else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "p")
            {
                text.Append('\n');
                progress(Math.Min(0.99, (double)text.Length / total));
            }
        }
    }

    private static void Xlsx(string path, bool raw, StringBuilder text, Action<double> progress)
    {
        using var zip = ZipFile.OpenRead(path);
        // Shared strings are kept in document order, so a cell of type "s" with value "2" reads
        // the third item.
        var shared = new List<string>();
        if (zip.GetEntry("xl/sharedStrings.xml") is { } sst)
        {
            using var xml = XmlReader.Create(sst.Open());
            StringBuilder? item = null;
            while (xml.Read())
            {
                if (xml.NamespaceURI != MainNs) continue;
                // A string item may hold several runs; their t elements are joined into one item,
                // which is added when the item closes.
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "si") item = new StringBuilder();
                else if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "t") item?.Append(xml.ReadElementContentAsString());
                else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == "si" && item is not null) shared.Add(item.ToString());
            }
        }
        // A workbook whose first sheet entry is missing is refused.
        var sheet = zip.GetEntry(FirstSheet(zip)) ?? throw new InvalidDataException("no worksheet: " + path);
        using var reader = XmlReader.Create(sheet.Open());
        long total = Math.Max(1, sheet.Length);
        var row = new List<string>();
        int column = 0;
        string? type = null;
        while (reader.Read())
        {
            if (reader.NamespaceURI != MainNs) continue;
            // Each row starts empty. Column restarts at 0, so a cell without an r attribute
            // becomes column 1, the next one column 2, and so on.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row") { row.Clear(); column = 0; }
            else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c")
            {
                type = reader.GetAttribute("t");
                column = reader.GetAttribute("r") is { } r ? ColumnOf(r) : column + 1;
            }
            else if (reader.NodeType == XmlNodeType.Element && reader.LocalName is "v" or "t")
            {
                var value = reader.ReadElementContentAsString();
                // An index that does not parse, or that is past the end of the list, leaves the
                // cell's raw value text.
                if (type == "s" && int.TryParse(value, out int i) && i < shared.Count) value = shared[i];
                if (!raw) value = value.Replace('\t', ' ');
                // Line breaks always become spaces so that each row stays one output line; tabs
                // are kept only when raw, where they add extra field breaks.
                value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                while (row.Count < column - 1) row.Add("");
                // Skipped columns are padded with empty fields first: after A1, a cell at C1
                // (column 3) adds one empty field, so its value becomes the third field.
                row.Add(value);
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row")
            {
                // A row's values are joined with tabs and the row ends with LF; a row without
                // values gives an empty line.
                text.Append(string.Join('\t', row)).Append('\n');
                progress(Math.Min(0.99, (double)text.Length / total));
            }
        }
    }

    /// <summary>The zip entry of the workbook's first sheet (from workbook.xml and its relationships).</summary>
    private static string FirstSheet(ZipArchive zip)
    {
        // The relationship id of the first sheet element in workbook order; reading stops there.
        string? relId = null;
        if (zip.GetEntry("xl/workbook.xml") is { } wb)
        {
            using var xml = XmlReader.Create(wb.Open());
            while (xml.Read())
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "sheet") { relId = xml.GetAttribute("id", RelNs); break; }
        }
        if (relId is not null && zip.GetEntry("xl/_rels/workbook.xml.rels") is { } rels)
        {
            using var xml = XmlReader.Create(rels.Open());
            while (xml.Read())
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "Relationship" && xml.GetAttribute("Id") == relId)
                {
                    var target = xml.GetAttribute("Target") ?? "";
                    // A target is relative to xl/ unless it starts with '/', which makes it
                    // relative to the package root: "worksheets/sheet2.xml" becomes
                    // "xl/worksheets/sheet2.xml".
                    return target.StartsWith('/') ? target[1..] : "xl/" + target;
                }
        }
        // This path is used when the workbook, its relationships or a matching relationship is
        // absent.
        return "xl/worksheets/sheet1.xml";
    }

    /// <summary>1-based column of a cell reference such as "C12".</summary>
    private static int ColumnOf(string reference)
    {
        int col = 0;
        foreach (var ch in reference)
        {
            if (ch is < 'A' or > 'Z') break;
            // Letters are read as base 26 without a zero digit: "AB12" gives 1*26+2 = 28, and the
            // loop stops at the first character that is not an uppercase letter.
            col = col * 26 + (ch - 'A' + 1);
        }
        return col;
    }

    private static void Pdf(string path, StringBuilder text, Action<double> progress)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        int pages = pdf.NumberOfPages;
        // Pages are numbered from 1, and progress is the exact fraction of pages done.
        for (int i = 1; i <= pages; i++)
        {
            var page = pdf.GetPage(i);
            // Each page's text is taken in content order with CRLF turned into LF, and one LF
            // follows every page.
            text.Append(UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page).Replace("\r\n", "\n")).Append('\n');
            progress((double)i / pages);
        }
    }
}
