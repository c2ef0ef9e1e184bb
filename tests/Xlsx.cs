/*
 * Writes throwaway one-sheet .xlsx packages into the temp folder for the lookup and tray tests.
 * Rows are built from cell XML strings. Book zips them with the workbook and sheet parts and their
 * relationship files, and it turns each "reference target" link string into a sheet hyperlink tied
 * to an external relationship. The sheet is always named «ОКС», and the file is not deleted
 * afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;

/// <summary>Writes small one-sheet workbooks with inline strings, formulas and cell hyperlinks.</summary>
static class Xlsx {
  /// <summary>
  /// The text is XML-escaped and stored as an inline string, so no shared-string table is needed.
  /// </summary>
  public static string C(string reference, string text) { return "<c r=\"" + reference + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(text) + "</t></is></c>"; }
  /// <summary>
  /// The cached value is empty, so a reader sees only the formula text, for example HYPERLINK(…).
  /// </summary>
  public static string F(string reference, string formula) { return "<c r=\"" + reference + "\" t=\"str\"><f>" + SecurityElement.Escape(formula) + "</f><v></v></c>"; }
  public static string Row(int number, params string[] cells) { return "<row r=\"" + number + "\">" + string.Concat(cells) + "</row>"; }

  /// <summary>Each link is a cell or range reference, a space and the link's target.</summary>
  public static string Book(string[] rows, params string[] links) {
    // A fresh GUID name keeps books from different tests apart.
    string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
    using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
      Part(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"ОКС\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
      Part(zip, "xl/_rels/workbook.xml.rels", Relationships("<Relationship Id=\"rId1\" Type=\"worksheet\" Target=\"worksheets/sheet1.xml\"/>"));
      // Link i becomes <hyperlink ref="…" r:id="rL{i}">, so "A2:B2 target" gives ref A2:B2 with
      // r:id rL0; the target must not contain a space.
      string hyperlinks = links.Length == 0 ? "" : "<hyperlinks>" + string.Concat(links.Select((link, index) => "<hyperlink ref=\"" + link.Split(' ')[0] + "\" r:id=\"rL" + index + "\"/>")) + "</hyperlinks>";
      Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheetData>" + string.Concat(rows) + "</sheetData>" + hyperlinks + "</worksheet>");
      // The sheet's relationship file is written even when there are no links, and each rL{i}
      // points to its target as an external hyperlink.
      Part(zip, "xl/worksheets/_rels/sheet1.xml.rels", Relationships(string.Concat(links.Select((link, index) => "<Relationship Id=\"rL" + index + "\" Type=\"hyperlink\" TargetMode=\"External\" Target=\"" + SecurityElement.Escape(link.Split(' ')[1]) + "\"/>"))));
    }
    return path;
  }

  static string Relationships(string content) { return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + content + "</Relationships>"; }

  static void Part(ZipArchive zip, string name, string xml) {
    // UTF8Encoding(false) writes no byte-order mark before the XML.
    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(xml);
  }
}
