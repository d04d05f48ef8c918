using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace Galvoto.Revit.UI.CreateSheets;

/// <summary>
/// Pure .xlsx / .csv -> parse-result step (F-02-1). No Revit API access — the
/// orchestrator receives the <see cref="SheetAssignment"/>s and runs
/// the Revit transaction.
///
/// Reads the first sheet/worksheet from the file, locates the "Sheet Number"
/// and "Sheet Name" headers (header keys are normalised with
/// <see cref="NormalizeHeader"/>), maps every subsequent non-empty
/// row to a <see cref="SheetRow"/>, and caps the result at
/// <see cref="MaxRows"/> (F-02-5). Extra columns are ignored; header matching
/// is case/space-insensitive (F-02-6).
///
/// Row-validation contract:
/// <list type="bullet">
///   <item>A row with an empty Sheet Number or an empty Sheet Name is
///         SKIPPED with a recorded warning — it is not added to the result
///         (F-02-4).</item>
///   <item>Reading more than <see cref="MaxRows"/> data rows sets
///         <see cref="CreateSheetsParseResult.ExceededRowCap"/> = true so the
///         UI can surface the cap.</item>
/// </list>
/// </summary>
public static class CreateSheetsFileParser
{
    private static readonly string[] SupportedExtensions =
    {
        ".xlsx", ".xlsm", ".csv",
    };

    /// <summary>Maximum number of data rows the one-shot feature will accept.</summary>
    public const int MaxRows = 5000;

    // Canonical header keys (compared after NormalizeHeader), plus the
    // display names ("Sheet Number", "Sheet Name") used in error messages.
    private const string SheetNumberHeader = "sheetnumber";
    private const string SheetNameHeader = "sheetname";
    private const string SheetNumberDisplayName = "Sheet Number";
    private const string SheetNameDisplayName = "Sheet Name";

    /// <summary>
    /// Parse a .xlsx or .csv file. Structural failures (missing/unreadable
    /// file, unsupported type, missing Sheet Number / Sheet Name header) are
    /// returned via <see cref="CreateSheetsParseResult.FatalError"/>; per-row
    /// issues (skipped rows) are returned as
    /// <see cref="CreateSheetsParseWarning"/>s on the otherwise-successful
    /// result.
    /// </summary>
    public static CreateSheetsParseResult Parse(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return CreateSheetsParseResult.Failed("No file selected.");
        }

        if (!File.Exists(filePath))
        {
            return CreateSheetsParseResult.Failed($"File not found: {filePath}");
        }

        // The extension is lowercased first, so ".XLSX" or ".Csv" match the lowercase entries
        // above.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        int kind = Array.IndexOf(SupportedExtensions, extension);
        if (kind < 0)
        {
            return CreateSheetsParseResult.Failed(
                $"Unsupported file type '{extension}'. Use .xlsx, .xlsm, or .csv.");
        }

        // Any exception from opening or reading, such as a locked or corrupt file, becomes a
        // FatalError carrying its message instead of propagating.
        try
        {
            return extension switch
            {
                ".csv" => ParseCsv(filePath),
                ".xlsx" or ".xlsm" => ParseXlsx(filePath),
                _ => CreateSheetsParseResult.Failed(
                    $"Unsupported file type '{extension}'."),
            };
        }
        catch (Exception ex)
        {
            return CreateSheetsParseResult.Failed(
                $"Could not read file: {ex.Message}");
        }
    }

    // --- .xlsx (ClosedXML) -------------------------------------------------
    //
    // Point of truth (F-02-3, A4): the FIRST worksheet of the workbook — its
    // order as returned by ClosedXML's XLWorkbook.Worksheets, the leftmost
    // tab in Excel. "First" is defined here, not scattered across call sites.
    private static CreateSheetsParseResult ParseXlsx(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        IXLWorksheet sheet = workbook.Worksheets.First();
        // Uses the used range, so the header is the first used row, not necessarily row 1. Columns
        // outside the used range are never read.
        IXLRow? first = sheet.FirstRowUsed();
        IXLRow? last = sheet.LastRowUsed();
        IXLColumn? firstColumn = sheet.FirstColumnUsed();
        IXLColumn? lastColumn = sheet.LastColumnUsed();
        // A worksheet with no used cells gives nulls here and is reported as an empty file.
        if (first is null || last is null || firstColumn is null || lastColumn is null)
        {
            return CreateSheetsParseResult.Failed("The file is empty.");
        }

        int headerRowNumber = first.RowNumber();
        int lastRowNumber = last.RowNumber();
        int firstColumnNumber = firstColumn.ColumnNumber();
        int lastColumnNumber = lastColumn.ColumnNumber();

        IXLRow headerRow = sheet.Row(headerRowNumber);
        var headers = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int col = firstColumnNumber; col <= lastColumnNumber; col++)
        {
            string normalized = NormalizeHeader(headerRow.Cell(col).GetString());
            // When two headers normalise to the same key, the first column wins. For example,
            // "Sheet Number" in C and "SHEET_NUMBER" in F resolve to column C.
            if (normalized.Length > 0 && !headers.ContainsKey(normalized))
            {
                headers[normalized] = col;
            }
        }

        if (!headers.ContainsKey(SheetNumberHeader))
        {
            return CreateSheetsParseResult.Failed(
                $"Missing required column '{SheetNumberDisplayName}' in the header row. "
                + $"Found headers: {string.Join(", ", headerRow.Cells(firstColumnNumber, lastColumnNumber).Select(c => c.GetString()))}.");
        }
        if (!headers.ContainsKey(SheetNameHeader))
        {
            return CreateSheetsParseResult.Failed(
                $"Missing required column '{SheetNameDisplayName}' in the header row. "
                + $"Found headers: {string.Join(", ", headerRow.Cells(firstColumnNumber, lastColumnNumber).Select(c => c.GetString()))}.");
        }

        int sheetNumberColumn = headers[SheetNumberHeader];
        int sheetNameColumn = headers[SheetNameHeader];

        // Capacity only: the rows below the header, bounded by the cap. Header row 1 and last row
        // 9 give 8.
        var rows = new List<SheetRow>(Math.Min(MaxRows, lastRowNumber - headerRowNumber));
        var warnings = new List<CreateSheetsParseWarning>();
        int dataRowIndex = 0;
        bool exceededRowCap = false;

        for (int rowNumber = headerRowNumber + 1; rowNumber <= lastRowNumber; rowNumber++)
        {
            IXLRow row = sheet.Row(rowNumber);

            // Skip entirely empty rows silently (no warning).
            bool allEmpty = true;
            // Only the used column range is checked. A row with content only in extra columns
            // counts as non-empty, so missing required cells then produce a warning.
            for (int col = firstColumnNumber; col <= lastColumnNumber; col++)
            {
                if (!row.Cell(col).IsEmpty())
                {
                    allEmpty = false;
                    break;
                }
            }

            if (allEmpty)
            {
                continue;
            }

            // Counts the non-empty rows below the header, including rows later skipped with a
            // warning but not blank rows. With the header in row 1, blank row 2 and data in row 3,
            // SourceRowIndex is 1, not 3.
            dataRowIndex++;
            // Warned rows count toward the cap. The 5001st non-empty row sets the flag and stops
            // reading, so later rows are neither parsed nor warned about.
            if (dataRowIndex > MaxRows)
            {
                exceededRowCap = true;
                break;
            }

            string sheetNumber = (row.Cell(sheetNumberColumn).GetString() ?? string.Empty).Trim();
            string sheetName = (row.Cell(sheetNameColumn).GetString() ?? string.Empty).Trim();

            // When both cells are empty, the warning names only the missing Sheet Number.
            if (sheetNumber.Length == 0 || sheetName.Length == 0)
            {
                warnings.Add(new CreateSheetsParseWarning
                {
                    SourceRowIndex = dataRowIndex,
                    Reason = sheetNumber.Length == 0
                        ? "Missing Sheet Number: row skipped."
                        : "Missing Sheet Name: row skipped.",
                });
                continue;
            }

            rows.Add(new SheetRow
            {
                SourceRowIndex = dataRowIndex,
                SheetNumber = sheetNumber,
                SheetName = sheetName,
            });
        }

        return new CreateSheetsParseResult
        {
            Rows = rows,
            Warnings = warnings,
            ExceededRowCap = exceededRowCap,
        };
    }

    // --- .csv (BCL-only RFC 4180 reader) -----------------------------------
    private static CreateSheetsParseResult ParseCsv(string filePath)
    {
        string text;
        // Without a byte order mark the text is read as UTF-8. A UTF-16 or UTF-8 BOM overrides
        // that.
        using (var reader = new StreamReader(filePath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            text = reader.ReadToEnd();
        }

        List<List<string>> table = ParseCsvRows(text);
        // Only a zero-length file yields no rows. Whitespace-only text still yields a row and then
        // fails the header check.
        if (table.Count == 0)
        {
            return CreateSheetsParseResult.Failed("The file is empty.");
        }

        // The first parsed line is always the header. Leading blank lines are not skipped, so a
        // blank first line makes the header check fail.
        List<string> headerRow = table[0];
        var headers = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int col = 0; col < headerRow.Count; col++)
        {
            string normalized = NormalizeHeader(headerRow[col]);
            if (normalized.Length > 0 && !headers.ContainsKey(normalized))
            {
                headers[normalized] = col;
            }
        }

        if (!headers.ContainsKey(SheetNumberHeader))
        {
            return CreateSheetsParseResult.Failed(
                $"Missing required column '{SheetNumberDisplayName}' in the header row. "
                + $"Found headers: {string.Join(", ", headerRow)}.");
        }
        if (!headers.ContainsKey(SheetNameHeader))
        {
            return CreateSheetsParseResult.Failed(
                $"Missing required column '{SheetNameDisplayName}' in the header row. "
                + $"Found headers: {string.Join(", ", headerRow)}.");
        }

        int sheetNumberColumn = headers[SheetNumberHeader];
        int sheetNameColumn = headers[SheetNameHeader];

        var rows = new List<SheetRow>(Math.Min(MaxRows, table.Count - 1));
        var warnings = new List<CreateSheetsParseWarning>();
        int dataRowIndex = 0;
        bool exceededRowCap = false;

        for (int i = 1; i < table.Count; i++)
        {
            List<string> cells = table[i];

            // Skip entirely empty rows silently (no warning).
            bool allEmpty = true;
            // Cells holding only whitespace count as empty, so a row like " , " is skipped
            // silently.
            foreach (string cell in cells)
            {
                if (!string.IsNullOrWhiteSpace(cell))
                {
                    allEmpty = false;
                    break;
                }
            }

            if (allEmpty)
            {
                continue;
            }

            dataRowIndex++;
            if (dataRowIndex > MaxRows)
            {
                exceededRowCap = true;
                break;
            }

            // A row shorter than the header yields "" here. For example, "A101" with no comma is
            // skipped with a Missing Sheet Name warning.
            string sheetNumber = SafeCell(cells, sheetNumberColumn).Trim();
            string sheetName = SafeCell(cells, sheetNameColumn).Trim();

            if (sheetNumber.Length == 0 || sheetName.Length == 0)
            {
                warnings.Add(new CreateSheetsParseWarning
                {
                    SourceRowIndex = dataRowIndex,
                    Reason = sheetNumber.Length == 0
                        ? "Missing Sheet Number: row skipped."
                        : "Missing Sheet Name: row skipped.",
                });
                continue;
            }

            rows.Add(new SheetRow
            {
                SourceRowIndex = dataRowIndex,
                SheetNumber = sheetNumber,
                SheetName = sheetName,
            });
        }

        return new CreateSheetsParseResult
        {
            Rows = rows,
            Warnings = warnings,
            ExceededRowCap = exceededRowCap,
        };
    }

    /// <summary>
    /// Both an out-of-range index and a null cell give an empty string.
    /// </summary>
    private static string SafeCell(IReadOnlyList<string> cells, int index) =>
        index >= 0 && index < cells.Count ? cells[index] ?? string.Empty : string.Empty;

    // ------------------------------------------------------------------
    // RFC 4180 CSV reader.
    // ------------------------------------------------------------------
    private static List<List<string>> ParseCsvRows(string text)
    {
        // Splits text into rows of fields. Commas and line breaks inside double quotes stay in the
        // field, and "" inside quotes yields one quote, so "A,""B""" reads as A,"B". A quote in
        // the middle of an unquoted field also starts quoting.
        var table = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // A closing quote only leaves quoted mode. Any characters after it join
                        // the same field, so "ab"c reads as abc.
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(c);
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    current.Add(field.ToString());
                    field.Clear();
                    break;
                case '\r':
                    // For CRLF the CR is skipped, so the LF ends the row only once. A lone CR also
                    // ends a row.
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        continue;
                    }

                    current.Add(field.ToString());
                    field.Clear();
                    table.Add(current);
                    current = new List<string>();
                    break;
                case '\n':
                    current.Add(field.ToString());
                    field.Clear();
                    table.Add(current);
                    current = new List<string>();
                    break;
                default:
                    field.Append(c);
                    break;
            }
        }

        // Flushes a final line that has no trailing newline. Text ending in a newline leaves both
        // empty here, so no extra row is added.
        if (field.Length > 0 || current.Count > 0)
        {
            current.Add(field.ToString());
            table.Add(current);
        }

        // Drops a last row made of one empty field. For example, "x\n\n" parses to [x], [""] and
        // becomes [x].
        if (table.Count > 0 && table[table.Count - 1] is [var lastCell] && string.IsNullOrEmpty(lastCell))
        {
            table.RemoveAt(table.Count - 1);
        }

        return table;
    }

    /// <summary>
    /// Normalise a header cell's text so headers differing only in case,
    /// whitespace or punctuation match — "Sheet Number" and "SHEET NUMBER"
    /// (and extra interior spaces) all normalise to "sheetnumber" (F-02-6).
    /// Lowercases and keeps only letters and digits.
    /// </summary>
    private static string NormalizeHeader(string? raw)
    {
        // Null, empty or whitespace input returns "", which callers treat as no header.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            // char.IsLetterOrDigit is Unicode-aware, so accented letters are kept. Only
            // punctuation and spaces are dropped, so "Sheet No." becomes "sheetno", which does not
            // match.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }
}

/// <summary>
/// Result of parsing a Create-Sheets file. A consumer MUST check
/// <see cref="HasFatalError"/> / <see cref="FatalError"/> before trusting
/// <see cref="Rows"/>; on a fatal error <see cref="Rows"/> is empty
/// (F-02-4).
/// </summary>
public sealed record CreateSheetsParseResult
{
    /// <summary>
    /// These defaults keep Rows and Warnings non-null. Failed() sets neither, so a fatal result has
    /// both empty.
    /// </summary>
    public IReadOnlyList<SheetRow> Rows { get; init; } = Array.Empty<SheetRow>();

    public IReadOnlyList<CreateSheetsParseWarning> Warnings { get; init; } =
        Array.Empty<CreateSheetsParseWarning>();

    public CreateSheetsParseError? FatalError { get; init; }

    /// <summary>
    /// True when the file produced more than <see cref="CreateSheetsFileParser.MaxRows"/>
    /// data rows (F-02-5).
    /// </summary>
    public bool ExceededRowCap { get; init; }

    public bool HasFatalError => FatalError is not null;

    public static CreateSheetsParseResult Failed(string reason) => new()
    {
        FatalError = new CreateSheetsParseError { Reason = reason },
    };
}
