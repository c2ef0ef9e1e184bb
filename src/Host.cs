/*
 * Finds the workbook row whose ID column holds a given UUID and returns the one area URL that row
 * points to, reading the .xlsx ZIP parts directly. Find opens the archive, resolves each sheet
 * through the workbook relationships, and loads cells with shared and inline strings. It then
 * attaches hyperlink targets from each sheet's own relationships. Rows are scanned in order: a row
 * whose headers name the ID column becomes the column map for the rows below it. Each matching
 * data row goes to UrlForRow, which reduces area numbers, hyperlinks, HYPERLINK formulas and typed
 * URLs to one canonical URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Url is always in the form built by UrlForNumber; Sheet and Row point at the first matching row.
/// </summary>
public sealed class AreaLookupResult {
  public string Url;
  public string Title;
  public string Sheet;
  public int Row;
}

public static class AreaLookup {
  private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
  private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
  /// <summary>
  /// Matches the area label prefix, optional whitespace and then digits only, capturing the digits;
  /// IgnoreCase also accepts a lower-case prefix.
  /// </summary>
  private static readonly Regex AreaLabel = new Regex(@"^ОД\s*([0-9]+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  /// <summary>
  /// Accepts only the area path: the fixed prefix, a decimal number and the language segment, with
  /// the trailing slash optional.
  /// </summary>
  private static readonly Regex AreaPath = new Regex(@"^/app/eldadex/([0-9]+)/ru/?$", RegexOptions.CultureInvariant);
  /// <summary>
  /// The first argument is either a quoted literal, where doubled quotes are escapes, or one
  /// same-sheet cell reference with optional $ signs. A comma or semicolon must follow it, so a
  /// one-argument HYPERLINK does not match.
  /// </summary>
  private static readonly Regex HyperlinkFormula = new Regex(@"^(?:_xlfn\.)?HYPERLINK\s*\(\s*(?:""(?<literal>(?:[^""]|"""")*)""|(?<reference>\$?[A-Z]+\$?[0-9]+))\s*[,;]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  /// <summary>
  /// Value is the display text with shared strings resolved, Formula is the raw f text or empty,
  /// and Hyperlinks holds external targets attached from the sheet's hyperlink list.
  /// </summary>
  private sealed class Cell { public string Reference; public string Value; public string Formula; public List<string> Hyperlinks = new List<string>(); }
  /// <summary>
  /// Column letters taken from one header row; Areas and Links may share a column. GenericNumber
  /// marks area columns headed only by a bare number sign or number word, where an unlabelled value
  /// is not read as an area number.
  /// </summary>
  private sealed class Columns {
    public string Id, Title;
    public readonly List<string> Areas = new List<string>();
    public readonly List<string> Links = new List<string>();
    public readonly HashSet<string> GenericNumber = new HashSet<string>();
  }

  public static AreaLookupResult Find(string workbookPath, string oksId) {
    Guid target;
    // The UUID is checked before the file is touched; a null ID is treated as empty, so it fails
    // parsing.
    if (!Guid.TryParse((oksId ?? "").Trim(), out target))
      throw new InvalidOperationException("Введи ID ОКС в формате UUID, например 2682e5e9-e29a-489e-b7d9-55e1412133ea.");
    if (string.IsNullOrWhiteSpace(workbookPath))
      throw new InvalidOperationException("Выбери Excel со списком ОКС и областей данных.");
    if (!File.Exists(workbookPath))
      throw new FileNotFoundException("Excel со списком ОКС не найден. Проверь путь в настройках.", workbookPath);

    try {
      // The share flags let the workbook be read while another process still has it open for
      // writing.
      using (FileStream stream = new FileStream(workbookPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read, false)) {
        XDocument workbook = ReadXml(zip, "xl/workbook.xml", true);
        Dictionary<string, string> workbookRels = ReadRelationships(zip, "xl/workbook.xml");
        List<string> strings = ReadStrings(zip);
        // result keeps the first match, and later matches must agree with it. foundHeader spans
        // all sheets, so one header anywhere is enough.
        AreaLookupResult result = null;
        bool foundHeader = false;
        foreach (XElement sheet in workbook.Descendants(S + "sheet")) {
          string name = (string)sheet.Attribute("name") ?? "Лист";
          string relId = (string)sheet.Attribute(R + "id");
          string sheetPath;
          // A sheet entry whose relationship cannot be resolved is skipped without error.
          if (relId == null || !workbookRels.TryGetValue(relId, out sheetPath)) continue;
          XDocument doc = ReadXml(zip, sheetPath, true);
          // Parts whose root is not a worksheet, such as chart sheets, are skipped.
          if (doc.Root == null || doc.Root.Name != S + "worksheet") continue;
          // Keyed by full reference such as B7; hyperlink ranges and HYPERLINK cell references are
          // resolved against it, so only within the same sheet.
          Dictionary<string, Cell> sheetCells = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
          List<KeyValuePair<int, Dictionary<string, Cell>>> rows = new List<KeyValuePair<int, Dictionary<string, Cell>>>();
          int fallbackRow = 0;
          foreach (XElement rowElement in doc.Descendants(S + "row")) {
            int rowNumber;
            // A missing or unparsable r continues from the previous row: after row 3, an
            // unnumbered row becomes 4. NumberStyles.None rejects signs and spaces.
            if (!int.TryParse((string)rowElement.Attribute("r"), NumberStyles.None, CultureInfo.InvariantCulture, out rowNumber)) rowNumber = fallbackRow + 1;
            fallbackRow = rowNumber;
            Dictionary<string, Cell> row = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
            int fallbackColumn = 0;
            foreach (XElement cellElement in rowElement.Elements(S + "c")) {
              string reference = (string)cellElement.Attribute("r");
              string column;
              if (string.IsNullOrEmpty(reference)) {
                // An unreferenced cell takes the column after the previous one in the row: the
                // first becomes A, and one after C becomes D.
                column = ColumnName(++fallbackColumn);
                reference = column + rowNumber.ToString(CultureInfo.InvariantCulture);
              } else {
                column = Regex.Match(reference, @"^[A-Za-z]+").Value.ToUpperInvariant();
                fallbackColumn = ColumnNumber(column);
              }
              // A reference without leading letters yields an empty column and the cell is
              // dropped.
              if (column.Length == 0) continue;
              Cell cell = new Cell { Reference = reference, Value = CellText(cellElement, strings), Formula = (string)cellElement.Element(S + "f") ?? "" };
              // A repeated reference overwrites the earlier cell.
              row[column] = cell;
              sheetCells[reference] = cell;
            }
            rows.Add(new KeyValuePair<int, Dictionary<string, Cell>>(rowNumber, row));
          }
          // Hyperlinks are attached only after the whole sheet is loaded, because a hyperlink
          // range can cover any row.
          AddHyperlinks(zip, sheetPath, doc, sheetCells);
          Columns columns = null;
          foreach (KeyValuePair<int, Dictionary<string, Cell>> entry in rows) {
            Columns found = IdentifyColumns(entry.Value, name, entry.Key);
            // The header test runs first, so a header row is never a data row, and a later header
            // row replaces the map for the rows after it. Rows above the first header are ignored.
            if (found != null) { columns = found; foundHeader = true; continue; }
            if (columns == null) continue;
            Cell idCell; if (!entry.Value.TryGetValue(columns.Id, out idCell)) continue;
            // Comparing parsed Guids makes case and the accepted UUID layouts irrelevant.
            Guid actual; if (!Guid.TryParse(idCell.Value.Trim(), out actual) || actual != target) continue;
            string url = UrlForRow(columns, entry.Value, sheetCells, name, entry.Key);
            Cell titleCell; string title = columns.Title != null && entry.Value.TryGetValue(columns.Title, out titleCell) ? titleCell.Value.Trim() : "";
            AreaLookupResult candidate = new AreaLookupResult { Url = url, Title = title, Sheet = name, Row = entry.Key };
            // A repeated ID is allowed only when it resolves to the same URL; the first occurrence
            // stays the result.
            if (result != null && !string.Equals(result.Url, candidate.Url, StringComparison.Ordinal))
              throw new InvalidOperationException("Один ID ОКС указан для разных областей данных: " + Location(result.Sheet, result.Row) + " и " + Location(candidate.Sheet, candidate.Row) + ". Исправь список Excel.");
            if (result == null) result = candidate;
          }
        }
        // This is checked before the missing-ID case, so a workbook with no header anywhere
        // reports the missing column.
        if (!foundHeader) throw new InvalidOperationException("В Excel не найдена колонка «ID ОКС». Сохрани этот заголовок при дополнении списка.");
        if (result == null) throw new InvalidOperationException("ID ОКС " + target.ToString("D") + " пока отсутствует в Excel. Добавь строку с номером ОД и сохрани файл.");
        return result;
      }
    } catch (InvalidDataException ex) {
      throw new InvalidOperationException("Не удалось прочитать Excel. Сохрани файл в формате .xlsx и повтори поиск.", ex);
    } catch (XmlException ex) {
      throw new InvalidOperationException("Не удалось прочитать данные Excel. Заверши сохранение файла и повтори поиск.", ex);
    } catch (UnauthorizedAccessException ex) {
      throw new InvalidOperationException("Нет доступа к Excel со списком ОКС. Проверь путь и права на файл.", ex);
    } catch (IOException ex) {
      throw new InvalidOperationException("Не удалось открыть Excel. Заверши сохранение файла и повтори поиск. " + ex.Message, ex);
    }
  }

  /// <summary>
  /// When required is false, a missing part yields null; when it is true, it raises
  /// InvalidDataException, which Find turns into its read-failure message. DTDs and external
  /// resolution are off, and documents are capped at 64 million characters.
  /// </summary>
  private static XDocument ReadXml(ZipArchive zip, string name, bool required) {
    ZipArchiveEntry entry = zip.GetEntry(name);
    if (entry == null) {
      if (required) throw new InvalidDataException("Отсутствует часть Excel: " + name);
      return null;
    }
    using (Stream stream = entry.Open())
    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64000000 })) {
      return XDocument.Load(reader);
    }
  }

  private static List<string> ReadStrings(ZipArchive zip) {
    XDocument doc = ReadXml(zip, "xl/sharedStrings.xml", false);
    // Indexes follow the order of si elements. Without the part the list is empty, so any
    // shared-string cell then fails in CellText.
    return doc == null ? new List<string>() : doc.Descendants(S + "si").Select(TextRuns).ToList();
  }

  private static string TextRuns(XElement container) {
    // Runs inside rPh phonetic blocks are excluded, so only the main text is joined.
    return string.Concat(container.Descendants(S + "t").Where(t => !t.Ancestors(S + "rPh").Any()).Select(t => t.Value));
  }

  /// <summary>
  /// Shared-string cells index into strings, and an out-of-range or non-numeric index throws.
  /// Inline strings join their runs, and any other type returns the stored v text unchanged.
  /// </summary>
  private static string CellText(XElement cell, List<string> strings) {
    string type = (string)cell.Attribute("t");
    string value = (string)cell.Element(S + "v") ?? "";
    if (type == "s") {
      int index;
      if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out index) || index < 0 || index >= strings.Count)
        throw new InvalidDataException("Повреждена строковая ячейка Excel.");
      return strings[index];
    }
    if (type == "inlineStr") return TextRuns(cell);
    return value;
  }

  private static Dictionary<string, string> ReadRelationships(ZipArchive zip, string part) {
    int slash = part.LastIndexOf('/');
    // Builds the relationships part name: xl/workbook.xml gives xl/_rels/workbook.xml.rels.
    string rels = (slash < 0 ? "" : part.Substring(0, slash + 1)) + "_rels/" + part.Substring(slash + 1) + ".rels";
    XDocument doc = ReadXml(zip, rels, false);
    Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
    if (doc == null) return result;
    foreach (XElement rel in doc.Descendants(P + "Relationship")) {
      string id = (string)rel.Attribute("Id"), target = (string)rel.Attribute("Target");
      if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target)) continue;
      // External targets, such as hyperlink URLs, are kept raw; internal ones are resolved to
      // archive paths relative to the part.
      result[id] = string.Equals((string)rel.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase) ? target : ResolvePart(part, target);
    }
    return result;
  }

  private static string ResolvePart(string source, string target) {
    // Example: source xl/workbook.xml with target worksheets/sheet1.xml gives
    // xl/worksheets/sheet1.xml, and /xl/x.xml gives xl/x.xml. A .. that would climb above the
    // archive root throws.
    string raw = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : source.Substring(0, source.LastIndexOf('/') + 1) + target;
    List<string> segments = new List<string>();
    foreach (string segment in raw.Split('/')) {
      if (segment == "" || segment == ".") continue;
      if (segment == "..") { if (segments.Count == 0) throw new InvalidDataException("Неверный путь части Excel."); segments.RemoveAt(segments.Count - 1); }
      else segments.Add(segment);
    }
    return string.Join("/", segments.ToArray());
  }

  /// <summary>
  /// Hyperlinks without an r:id, such as links to places inside the workbook, are skipped. A link
  /// is copied to every loaded cell equal to its ref or inside its A1:B2 range, so cells absent
  /// from the sheet data get nothing.
  /// </summary>
  private static void AddHyperlinks(ZipArchive zip, string path, XDocument doc, Dictionary<string, Cell> cells) {
    Dictionary<string, string> rels = ReadRelationships(zip, path);
    foreach (XElement link in doc.Descendants(S + "hyperlink")) {
      string reference = (string)link.Attribute("ref") ?? "";
      string id = (string)link.Attribute(R + "id"), target;
      if (id == null || !rels.TryGetValue(id, out target)) continue;
      string[] range = reference.Split(':');
      foreach (KeyValuePair<string, Cell> cell in cells) {
        if (string.Equals(cell.Key, reference, StringComparison.OrdinalIgnoreCase) || (range.Length == 2 && InRange(cell.Key, range[0], range[1]))) cell.Value.Hyperlinks.Add(target);
      }
    }
  }

  /// <summary>
  /// Inclusive rectangle test that expects the top-left corner first: B3 is in A1:C5. Any malformed
  /// reference gives false.
  /// </summary>
  private static bool InRange(string value, string first, string last) {
    Match valueMatch = Regex.Match(value, @"^([A-Z]+)([0-9]+)$", RegexOptions.IgnoreCase);
    Match firstMatch = Regex.Match(first, @"^([A-Z]+)([0-9]+)$", RegexOptions.IgnoreCase);
    Match lastMatch = Regex.Match(last, @"^([A-Z]+)([0-9]+)$", RegexOptions.IgnoreCase);
    int row, firstRow, lastRow;
    if (!valueMatch.Success || !firstMatch.Success || !lastMatch.Success || !int.TryParse(valueMatch.Groups[2].Value, out row) || !int.TryParse(firstMatch.Groups[2].Value, out firstRow) || !int.TryParse(lastMatch.Groups[2].Value, out lastRow)) return false;
    int column = ColumnNumber(valueMatch.Groups[1].Value);
    return row >= firstRow && row <= lastRow && column >= ColumnNumber(firstMatch.Groups[1].Value) && column <= ColumnNumber(lastMatch.Groups[1].Value);
  }

  private static string Header(string value) {
    // Trims, lower-cases and drops everything but letters, digits and the number sign, so "URL ОД"
    // becomes "urlод".
    return Regex.Replace((value ?? "").Trim().ToLowerInvariant(), @"[^\p{L}\p{N}№]", "");
  }

  private static Columns IdentifyColumns(Dictionary<string, Cell> row, string sheet, int rowNumber) {
    List<string> idColumns = row.Where(x => IsOneOf(Header(x.Value.Value), "idокс", "идокс", "uuidокс", "идентификаторокс")).Select(x => x.Key).ToList();
    if (idColumns.Count == 0) return null;
    // Two ID columns in one header row make the lookup ambiguous, so it stops here.
    if (idColumns.Count > 1) throw new InvalidOperationException("Несколько колонок «ID ОКС»: " + Location(sheet, rowNumber) + ". Оставь одну колонку для поиска.");
    Columns columns = new Columns { Id = idColumns[0] };
    foreach (KeyValuePair<string, Cell> entry in row) {
      string header = Header(entry.Value.Value);
      if (IsOneOf(header, "№", "номер", "од", "№од", "номерод", "областьданных", "номеробластиданных", "idод")) { columns.Areas.Add(entry.Key); if (header == "№" || header == "номер") columns.GenericNumber.Add(entry.Key); }
      if (IsOneOf(header, "url", "urlод", "urlобласти", "urlобластиданных", "ссылка", "ссылкаод", "ссылканаод", "ссылкаобластиданных", "ссылканаобластьданных", "адресод", "адресобластиданных")) columns.Links.Add(entry.Key);
      // Only the first matching title column is kept.
      if (columns.Title == null && IsOneOf(header, "проект", "объект", "название", "названиепроекта", "наименование", "наименованиепроекта", "названиеокс")) columns.Title = entry.Key;
    }
    return columns;
  }
  private static bool IsOneOf(string value, params string[] expected) { return expected.Contains(value, StringComparer.Ordinal); }

  private static string UrlForRow(Columns columns, Dictionary<string, Cell> row, Dictionary<string, Cell> sheetCells, string sheet, int rowNumber) {
    HashSet<string> urls = new HashSet<string>(StringComparer.Ordinal);
    foreach (string column in columns.Areas.Concat(columns.Links).Distinct()) {
      Cell cell; if (!row.TryGetValue(column, out cell)) continue;
      bool area = columns.Areas.Contains(column);
      string value = cell.Value.Trim().Replace('\u00A0', ' ');
      if (area) {
        Match match = AreaLabel.Match(value);
        // A labelled value such as "ОД 4" gives 4 in any area column. A bare "4" counts only in a
        // column not marked generic. Zero, signs and decimals are ignored.
        string digits = match.Success ? match.Groups[1].Value : (!columns.GenericNumber.Contains(column) ? value : "");
        long id; if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0) urls.Add(UrlForNumber(id));
      }
      // Every attached hyperlink must validate; a bad one throws instead of being skipped.
      foreach (string target in cell.Hyperlinks) urls.Add(ValidatedUrl(target, sheet, rowNumber));
      Match formula = HyperlinkFormula.Match(cell.Formula.TrimStart('='));
      if (formula.Success) {
        // Literal targets have doubled quotes unescaped; reference targets read that cell's text
        // with $ signs removed.
        string target = formula.Groups["literal"].Success ? formula.Groups["literal"].Value.Replace("\"\"", "\"") : ReferenceValue(formula.Groups["reference"].Value, sheetCells);
        if (!string.IsNullOrWhiteSpace(target)) urls.Add(ValidatedUrl(target, sheet, rowNumber));
      }
      // Typed URLs are validated as well; since https is required, an http value always throws.
      if (value.StartsWith("https:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("http:", StringComparison.OrdinalIgnoreCase)) urls.Add(ValidatedUrl(value, sheet, rowNumber));
    }
    if (urls.Count == 0) throw new InvalidOperationException("Для этого ID ОКС не указан номер ОД или ссылка: " + Location(sheet, rowNumber) + ". Заполни «№» значением вроде «ОД 4» и сохрани Excel.");
    // All candidates are normalized first, so the same area written with and without a trailing
    // slash counts once.
    if (urls.Count > 1) throw new InvalidOperationException("Номер ОД и ссылки ведут в разные области: " + Location(sheet, rowNumber) + ". Исправь строку Excel.");
    return urls.First();
  }

  private static string ReferenceValue(string reference, Dictionary<string, Cell> cells) {
    Cell cell; return cells.TryGetValue(reference.Replace("$", ""), out cell) ? cell.Value : "";
  }

  private static string ValidatedUrl(string value, string sheet, int row) {
    Uri uri;
    // Requires an absolute https URL on the fixed host with the default port and no user info,
    // query or fragment.
    if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "eldadex.example", StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
      throw BadUrl(sheet, row);
    Match match = AreaPath.Match(uri.AbsolutePath);
    long id; if (!match.Success || !long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0) throw BadUrl(sheet, row);
    // Rebuilding from the number removes differences in host case and trailing slash.
    return UrlForNumber(id);
  }
  private static InvalidOperationException BadUrl(string sheet, int row) { return new InvalidOperationException("Некорректная ссылка на область: " + Location(sheet, row) + ". Ожидается https://eldadex.example/app/eldadex/4/ru/ с нужным номером ОД."); }
  private static string UrlForNumber(long id) { return "https://eldadex.example/app/eldadex/" + id.ToString(CultureInfo.InvariantCulture) + "/ru/"; }
  private static string Location(string sheet, int row) { return "лист «" + sheet + "», строка " + row.ToString(CultureInfo.InvariantCulture); }

  private static int ColumnNumber(string name) {
    int n = 0; string upper = name.ToUpperInvariant();
    // Bijective base 26: A is 1, Z is 26, AA is 27. checked raises OverflowException for very long
    // names.
    for (int i = 0; i < upper.Length; i++) n = checked(n * 26 + upper[i] - 'A' + 1);
    return n;
  }
  private static string ColumnName(int number) {
    string result = "";
    // Inverse of ColumnNumber: for 27 the first pass adds A and leaves 1, the second adds A,
    // giving AA; zero gives an empty string.
    while (number > 0) { number--; result = ((char)('A' + number % 26)) + result; number /= 26; }
    return result;
  }
}
