/*
 * Reads a spreadsheet or a delimited text file into a list of headers plus one dictionary per row,
 * keyed by header. Load picks the reader from the file extension. Both readers drop rows whose
 * cells are all blank and pass the rest to FromRows. FromRows takes the first remaining row as
 * headers and pads every later row out to the widest row.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class TabularData
{
    /// <summary>
    /// Headers follow column order, and FromRows names a blank header "Colonne N" after its 1-based
    /// position.
    /// </summary>
    public List<string> Headers { get; } = [];
    public List<Dictionary<string, string>> Rows { get; } = [];
}

internal static class TabularImport
{
    public static TabularData Load(string path)
    {
        // The extension match ignores case, and any other extension throws before the file is
        // opened.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" => LoadXlsx(path),
            ".csv" => LoadDelimited(path, ','),
            ".tsv" => LoadDelimited(path, '\t'),
            _ => throw new InvalidOperationException("Format supporte: .xlsx, .csv, .tsv")
        };
    }

    private static TabularData LoadXlsx(string path)
    {
        // The workbook is opened read-only, and only the first sheet listed in it is read.
        using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidOperationException("Classeur Excel invalide.");
        var workbook = workbookPart.Workbook ?? throw new InvalidOperationException("Classeur Excel invalide.");
        var sheet = (workbook.Sheets ?? throw new InvalidOperationException("Aucune feuille dans le fichier Excel."))
            .Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().FirstOrDefault()
            ?? throw new InvalidOperationException("Aucune feuille dans le fichier Excel.");
        // The sheet's relationship id locates the part that holds its cell data.
        var worksheetPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById(sheet.Id!);
        // Only the first 10000 row elements are taken, so any rows after them are ignored.
        var rows = (worksheetPart.Worksheet ?? throw new InvalidOperationException("Feuille Excel invalide."))
            .Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Take(10000).ToList();
        if (rows.Count == 0) return new TabularData();
        var rawRows = rows
            .Select(row => GetRowValues(workbookPart, row))
            .Where(values => values.Any(value => !string.IsNullOrWhiteSpace(value)))
            .ToList();
        return FromRows(rawRows);
    }

    private static TabularData LoadDelimited(string path, char delimiter)
    {
        // Each line of the file is split on its own, so a quoted field that spans a line break
        // ends up in two records.
        var rows = File.ReadAllLines(path, System.Text.Encoding.UTF8).Select(line => SplitDelimited(line, delimiter))
            .Where(values => values.Any(value => !string.IsNullOrWhiteSpace(value))).ToList();
        return FromRows(rows);
    }

    private static TabularData FromRows(List<List<string>> rows)
    {
        var result = new TabularData();
        if (rows.Count == 0) return result;
        // Width is the longest row, so a short header row still gets a column for each extra
        // value. Headers "No,Nom" with a row "12,Dupont,X" give width 3, and the third header
        // becomes "Colonne 3".
        var width = rows.Max(r => r.Count);
        for (var i = 0; i < width; i++)
        {
            var h = i < rows[0].Count ? rows[0][i].Trim() : "";
            result.Headers.Add(string.IsNullOrWhiteSpace(h) ? $"Colonne {i + 1}" : h);
        }
        foreach (var values in rows.Skip(1))
        {
            var row = new Dictionary<string, string>();
            // Cells missing at the end of a row become "". When two headers share a name they
            // share one key, so the rightmost column's value wins.
            for (var i = 0; i < result.Headers.Count; i++) row[result.Headers[i]] = i < values.Count ? values[i].Trim() : "";
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Each cell goes to the column its reference names (A = 0, Z = 25, AA = 26); Excel writes no
    /// cell for a blank one, so the gaps stay empty. A cell without a reference takes the next
    /// position.
    /// </summary>
    private static List<string> GetRowValues(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, DocumentFormat.OpenXml.Spreadsheet.Row row)
    {
        var values = new List<string>();
        foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
        {
            var column = 0;
            // The column number here is 1-based from the reference letters. "C4" reads only "C"
            // and gives 3, so two blanks are added before the value lands at index 2. "AA7" gives
            // 27.
            foreach (var letter in (cell.CellReference?.Value ?? "").TakeWhile(char.IsLetter)) column = column * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
            while (values.Count < column - 1) values.Add("");
            values.Add(GetCellText(workbookPart, cell));
        }
        return values;
    }

    private static string GetCellText(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, DocumentFormat.OpenXml.Spreadsheet.Cell cell)
    {
        // An inline-string cell keeps its text in the cell itself, with no cell value.
        var raw = cell.CellValue?.InnerText ?? cell.InlineString?.InnerText ?? "";
        // For a shared-string cell, the raw text is an index into the workbook's shared string
        // table. An index that won't parse returns the raw text, and one past the table's end
        // returns "". Other cells, such as numbers and dates, come back as their stored text,
        // unformatted.
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString && int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var index))
        {
            return workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>()
                .ElementAtOrDefault(index)?.InnerText ?? "";
        }
        return raw;
    }

    /// <summary>
    /// A quote toggles a quoted state in which delimiters are kept as text, and a doubled quote
    /// inside that state gives one quote. For example, a,"b,""c""",d splits into a, then b,"c",
    /// then d.
    /// </summary>
    private static List<string> SplitDelimited(string line, char delimiter)
    {
        var values = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else quoted = !quoted;
                continue;
            }
            if (c == delimiter && !quoted)
            {
                values.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        // The last field is added after the loop, so a trailing delimiter yields a final empty
        // value.
        values.Add(current.ToString());
        return values;
    }
}
