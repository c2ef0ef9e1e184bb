/*
 * Checks how AreaLookup.Find turns a workbook path and a UUID into the matching row's area URL,
 * title and sheet row, or into an InvalidOperationException with a distinct message. Each test
 * builds a one-sheet workbook with the Xlsx helpers and then queries it. The tests cover which
 * headers start a table and which cells count as area numbers, where links are read from (cell
 * text, HYPERLINK formulas, cell hyperlinks), how conflicting rows are treated, and the message
 * given for each kind of bad input.
 */
using System;
using System.IO;
using Xunit;
using static Xlsx;

public class AreaLookupTests {
  /// <summary>
  /// Every expected URL is this prefix, the area number and "/ru/", with the trailing slash always
  /// present.
  /// </summary>
  const string Area = "https://eldadex.example/app/eldadex/";
  const string U1 = "2682e5e9-e29a-489e-b7d9-55e1412133ea", U2 = "11111111-2222-3333-4444-555555555555", U3 = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee", U4 = "00000000-0000-0000-0000-000000000004";

  /// <summary>
  /// Assert.Throws matches the exact exception type, so a subclass fails the test; the message is
  /// returned so callers can check a fragment of it.
  /// </summary>
  static string Error(string book, string oksId) { return Assert.Throws<InvalidOperationException>(() => AreaLookup.Find(book, oksId)).Message; }

  [Fact]
  public void HeaderRowsAndAreaNumbers() {
    string book = Book(new[] {
      Row(1, C("A1", "Список ОКС")),
      Row(2, C("A2", "ID ОКС"), C("B2", "№"), C("C2", "Проект")),
      Row(3, C("A3", U1), C("B3", "ОД 4"), C("C3", "Школа")),
      Row(4, C("A4", U2), C("B4", "7")),
      Row(6, C("A6", "Идентификатор ОКС"), C("B6", "Номер ОД")),
      Row(7, C("A7", U3), C("B7", "12")) });
    // The sheet holds U1 in lower case, so an upper-case query shows the UUID match ignores case.
    AreaLookupResult found = AreaLookup.Find(book, U1.ToUpperInvariant());
    // "ОД 4" under the «№» header yields area 4, and the URL becomes Area + "4/ru/".
    Assert.Equal(Area + "4/ru/", found.Url);
    Assert.Equal("Школа", found.Title);
    // Row is the sheet's own row number from r="3", not an index into the table.
    Assert.Equal(3, found.Row);
    // A second header row starts a second table on the same sheet, where a bare number counts.
    Assert.Equal(Area + "12/ru/", AreaLookup.Find(book, U3).Url);
    // A bare number under a plain «№» is a running number, not an area.
    Assert.Contains("не указан номер ОД", Error(book, U2));
  }

  [Fact]
  public void LinksFromCellsAndFormulas() {
    // Each row gets its link a different way, and rows 5 to 7 are rejected links: another host, a
    // query string and the http scheme.
    string book = Book(new[] {
      Row(1, C("A1", "ID ОКС"), C("B1", "Ссылка")),
      Row(2, C("A2", U1), C("B2", "ОД")),
      Row(3, C("A3", U2), F("B3", "HYPERLINK(\"" + Area + "6/ru/\",\"ОД 6\")")),
      Row(4, C("A4", U3), F("B4", "HYPERLINK($D$4,\"ОД\")"), C("D4", Area + "7/ru")),
      Row(5, C("A5", U4), C("B5", "https://other.example/app/eldadex/4/ru/")),
      Row(6, C("A6", "00000000-0000-0000-0000-000000000006"), C("B6", Area + "4/ru/?tab=1")),
      Row(7, C("A7", "00000000-0000-0000-0000-000000000007"), C("B7", "http://eldadex.example/app/eldadex/4/ru/")) },
      "A2:B2 " + Area + "5/ru");
    // B2 has only the text "ОД"; the URL comes from the hyperlink on A2:B2, whose target has no
    // trailing slash, and it comes back as "5/ru/".
    Assert.Equal(Area + "5/ru/", AreaLookup.Find(book, U1).Url);
    Assert.Equal(Area + "6/ru/", AreaLookup.Find(book, U2).Url);
    // The formula's first argument is $D$4, so the URL is read from D4 and normalised from "7/ru"
    // to "7/ru/".
    Assert.Equal(Area + "7/ru/", AreaLookup.Find(book, U3).Url);
    foreach (string rejected in new[] { U4, "00000000-0000-0000-0000-000000000006", "00000000-0000-0000-0000-000000000007" })
      Assert.Contains("Некорректная ссылка", Error(book, rejected));
  }

  [Fact]
  public void OneRowAndOneUuidLeadToOneArea() {
    // A header named «ОД» makes bare numbers count as areas, unlike «№» in the first test.
    string book = Book(new[] {
      Row(1, C("A1", "ID ОКС"), C("B1", "ОД"), C("C1", "URL")),
      Row(2, C("A2", U1), C("B2", "ОД 4"), C("C2", Area + "5/ru/")),
      Row(3, C("A3", U2), C("B3", "4")),
      Row(4, C("A4", U2), C("B4", "5")),
      Row(5, C("A5", U3), C("B5", "4")),
      Row(6, C("A6", U3), C("C6", Area + "4/ru")) });
    // U1's own row disagrees with itself: "ОД 4" says area 4 while the URL says area 5.
    Assert.Contains("ведут в разные области", Error(book, U1));
    // U2 occurs in two rows whose numbers give areas 4 and 5.
    Assert.Contains("для разных областей", Error(book, U2));
    // U3's two rows agree on area 4, once as a number and once as a URL, so the first one (row 5)
    // is returned.
    Assert.Equal(5, AreaLookup.Find(book, U3).Row);
  }

  [Fact]
  public void EachFailureHasItsOwnMessage() {
    // Without a header cell reading «ID ОКС» there is no table, even though row 2 holds a UUID.
    string noHeader = Book(new[] { Row(1, C("A1", "Объект"), C("B1", "ОД")), Row(2, C("A2", U1), C("B2", "4")) });
    Assert.Contains("не найдена колонка «ID ОКС»", Error(noHeader, U2));
    string book = Book(new[] { Row(1, C("A1", "ID ОКС"), C("B1", "ОД")) });
    // A header alone is a valid table, so a UUID that is not in it gets the "not yet in the
    // workbook" message.
    Assert.Contains("пока отсутствует в Excel", Error(book, U1));
    // A partial UUID is refused with the format message before it is looked up.
    Assert.Contains("в формате UUID", Error(book, "2682e5e9"));
    Assert.Contains("Выбери Excel", Error(" ", U1));
    // A path to a file that does not exist is the one failure that surfaces as
    // FileNotFoundException rather than InvalidOperationException.
    Assert.Throws<FileNotFoundException>(() => AreaLookup.Find(book + ".missing", U1));
    string damaged = Path.GetTempFileName();
    File.WriteAllText(damaged, "не Excel");
    // Plain text that is not a zip package gets the .xlsx format message instead of a raw read
    // error.
    Assert.Contains("в формате .xlsx", Error(damaged, U1));
  }
}
