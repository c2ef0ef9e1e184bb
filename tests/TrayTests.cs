/*
 * Drives a live TrayContext through the Tray helper. Messages sent down the pipe play the
 * extension's part, and each command the tray writes back is read and checked field by field. Menu
 * items and buttons are clicked on the UI thread, and private fields are reached through
 * reflection to inspect the grid, labels and icon. Each Job test covers one feature: greeting,
 * connection display, task states and snapshots, the journal, opening an area by UUID from a local
 * workbook or the registry, start and stop commands, ack handling and timeouts, connection loss,
 * settings, journal rotation, the instruction page and exit. Tests run one at a time because they
 * share the UI thread and the process environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static Xlsx;

public class TrayTests {
  /// <summary>
  /// Tray.Send turns the single quotes into double quotes, so this is task t1 in area 4, running
  /// group 1, run 2 of 5.
  /// </summary>
  const string Running = "{'type':'state','taskId':'t1','url':'https://eldadex.example/app/eldadex/4/ru/','oksId':'2682e5e9-e29a-489e-b7d9-55e1412133ea','title':'Школа','status':'running','group':1,'run':2,'totalRuns':5}";

  /// <summary>
  /// Controls belong to the UI thread, so their text is read inside tray.Ui.
  /// </summary>
  static string Text(Tray tray, string control) { return tray.Ui(() => tray.Get<Control>(control).Text); }
  /// <summary>
  /// Every command carries the current settings as a nested object under "settings".
  /// </summary>
  static Dictionary<string, object> Settings(Dictionary<string, object> command) { return (Dictionary<string, object>)command["settings"]; }
  /// <summary>
  /// OnKeyDown is protected, so it is invoked through reflection to raise a key press without real
  /// input.
  /// </summary>
  static void KeyDown(Control control, Keys key) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) }); }

  [Fact]
  public void Job01_StartListensOnThePipeAndGreets() {
    using (Tray tray = new Tray()) {
      // The greeting arrives as the first line right after the pipe connects, before the test
      // sends anything.
      Assert.Equal("{\"type\":\"ready\",\"version\":\"1.0\"}", tray.Greeting);
      Assert.True(tray.Ui(() => tray.Get<NotifyIcon>("icon").Visible));
    }
  }

  [Fact]
  public void Job02_ConnectionStateShowsInMenuAndDashboard() {
    using (Tray tray = new Tray()) {
      // A hello message alone switches the menu's connection item and the dashboard to
      // "connected".
      tray.Send("{'type':'hello'}");
      tray.Click("Все задачи…");
      Assert.Equal("Chrome: подключён", tray.Ui(() => tray.Get<ToolStripMenuItem>("connection").Text));
      Assert.StartsWith("Chrome: подключён", Text(tray, "dashboardConnection"));
      // Until a serverConnection message says the registry is paired and connected, the label
      // names the local workbook list.
      Assert.StartsWith("Локальный список ОКС: ", Text(tray, "workbookLabel"));
      tray.Send("{'type':'serverConnection','paired':true,'connected':true}");
      tray.Until(() => tray.Get<Label>("workbookLabel").Text == "Реестр: registry.example — подключён");
    }
  }

  [Fact]
  public void Job03_TasksFromStateSnapshotAndRemoval() {
    using (Tray tray = new Tray()) {
      tray.Click("Все задачи…");
      tray.Send(Running);
      // One state message for an unknown taskId adds one grid row.
      tray.Until(() => tray.Get<DataGridView>("grid").Rows.Count == 1);
      Assert.Equal(new[] { "Работает" }, tray.Column("status"));
      // The area column shows the number taken from the task's URL, here 4 from
      // ".../eldadex/4/ru/".
      Assert.Equal(new[] { "4" }, tray.Column("area"));
      // The icon text counts running tasks and tasks that need checking.
      Assert.Equal("1С: работает 1, требуют проверки 0", tray.Ui(() => tray.Get<NotifyIcon>("icon").Text));
      // This state carries only taskId, status and message, and it updates row t1 in place.
      tray.Send("{'type':'state','taskId':'t1','status':'error','message':'Сбой обработки'}");
      tray.Until(() => tray.Get<NotifyIcon>("icon").Text == "1С: работает 0, требуют проверки 1");
      Assert.Equal(new[] { "Ошибка" }, tray.Column("status"));
      // The journal line joins the stored area and title with the new message, so the earlier
      // fields were kept.
      Assert.Equal("ОД 4 — Школа: Сбой обработки", tray.Journal().Last()["message"]);
      int lines = tray.Journal().Count;
      // A snapshot replaces the whole task list, so t1 disappears and only t2 is left.
      tray.Send("{'type':'snapshot','tasks':[{'taskId':'t2','title':'Мост','status':'preparing'}]}");
      tray.Until(() => tray.Column("title").SequenceEqual(new[] { "Мост" }));
      // The summary counts the "preparing" task as working.
      Assert.Equal("Работает областей: 1", tray.Ui(() => tray.Get<ToolStripMenuItem>("summary").Text));
      // Applying a snapshot writes nothing to the journal.
      Assert.Equal(lines, tray.Journal().Count);
      tray.Send("{'type':'taskRemoved','taskId':'t2'}");
      tray.Until(() => tray.Get<DataGridView>("grid").Rows.Count == 0);
    }
  }

  [Fact]
  public void Job04_LogMessagesBecomeJournalLines() {
    using (Tray tray = new Tray()) {
      tray.Send("{'type':'log','level':'warn','message':'Медленный ответ','taskId':'t7','url':'https://eldadex.example/app/eldadex/9/ru/'}");
      tray.Until(() => tray.Journal().Count == 1);
      Dictionary<string, object> line = tray.Journal()[0];
      // level, message, taskId and url are copied unchanged from the log message into the journal
      // line.
      Assert.Equal(new object[] { "warn", "Медленный ответ", "t7", "https://eldadex.example/app/eldadex/9/ru/" }, new[] { line["level"], line["message"], line["taskId"], line["url"] });
    }
  }

  [Fact]
  public void Job05_OpenByIdFromTheLocalExcelList() {
    // The table's «№» column holds "ОД 4", so UUID 2682e5e9-… maps to area 4 with the title
    // «Школа».
    string book = Book(new[] { Row(1, C("A1", "ID ОКС"), C("B1", "№"), C("C1", "Объект")), Row(2, C("A2", "2682e5e9-e29a-489e-b7d9-55e1412133ea"), C("B2", "ОД 4"), C("C2", "Школа")) });
    // runsPerGroup is written to settings.json before the tray starts, so it is read at start-up.
    using (Tray tray = new Tray(settings: new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "workbookPath", book }, { "runsPerGroup", 8 } }))) {
      tray.Click("Открыть по ID ОКС…");
      tray.Ui(() => { tray.Get<TextBox>("oksInput").Text = "2682E5E9-E29A-489E-B7D9-55E1412133EA"; tray.Get<Button>("openButton").PerformClick(); });
      Dictionary<string, object> command = tray.Read();
      // The upper-case input is sent as a lower-case oksId, together with the URL and title found
      // in the workbook and runsPerGroup 8 from the settings file.
      Assert.Equal(new object[] { "command", "openArea", "https://eldadex.example/app/eldadex/4/ru/", "2682e5e9-e29a-489e-b7d9-55e1412133ea", "Школа", 8 }, new[] { command["type"], command["action"], command["url"], command["oksId"], command["title"], Settings(command)["runsPerGroup"] });
      // Enter starts a lookup too; an unknown UUID goes to the journal and a message box.
      tray.Ui(() => { tray.Get<TextBox>("oksInput").Text = "11111111-2222-3333-4444-555555555555"; KeyDown(tray.Get<TextBox>("oksInput"), Keys.Return); });
      // This caption belongs to the lookup's error box, and closing it releases the UI thread.
      tray.Window("Не удалось открыть область", form => form.Close());
      Assert.Contains("пока отсутствует в Excel", (string)tray.Journal().Last(line => (string)line["level"] == "error")["message"]);
      // A value that is no UUID is refused before any lookup.
      tray.Post(() => { tray.Get<TextBox>("oksInput").Text = "4"; tray.Get<Button>("openButton").PerformClick(); });
      tray.Window("ID ОКС", form => form.Close());
      // After both dialogs the menu still works and sends startCurrent.
      tray.Click("Старт — открытая область");
      Assert.Equal("startCurrent", tray.Read()["action"]);
    }
  }

  [Fact]
  public void Job06_OpenByIdThroughTheSharedRegistry() {
    using (Tray tray = new Tray()) {
      tray.Click("Открыть по ID ОКС…");
      // Paired but not connected: the label asks for the server to be connected in the extension.
      tray.Send("{'type':'serverConnection','paired':true,'connected':false}");
      tray.Until(() => tray.Get<Label>("workbookLabel").Text.EndsWith("подключи сервер в расширении"));
      // This click sends no command; otherwise the Read below would return it instead of the
      // openOks for the second UUID.
      tray.Ui(() => { tray.Get<TextBox>("oksInput").Text = "2682e5e9-e29a-489e-b7d9-55e1412133ea"; tray.Get<Button>("openButton").PerformClick(); });
      tray.Send("{'type':'serverConnection','paired':true,'connected':true}");
      tray.Until(() => tray.Get<Label>("workbookLabel").Text.EndsWith("— подключён"));
      // Braces and upper case are accepted, and the UUID is sent bare and in lower case.
      tray.Ui(() => { tray.Get<TextBox>("oksInput").Text = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}"; tray.Get<Button>("openButton").PerformClick(); });
      Dictionary<string, object> command = tray.Read();
      // With the registry connected, the tray sends openOks without a URL and leaves the lookup to
      // the extension.
      Assert.Equal(new object[] { "openOks", "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee", false }, new[] { command["action"], command["oksId"], command.ContainsKey("url") });
    }
  }

  [Fact]
  public void Job07_StartTheOpenAreaFromMenuAndDashboard() {
    using (Tray tray = new Tray()) {
      tray.Click("Старт — открытая область");
      Assert.Equal("startCurrent", tray.Read()["action"]);
      tray.Click("Все задачи…");
      // The dashboard's current-area button sends the same command as the menu item.
      tray.Ui(() => tray.Get<Button>("currentButton").PerformClick());
      Assert.Equal("startCurrent", tray.Read()["action"]);
    }
  }

  [Fact]
  public void Job08_StopAllAndStopOneTask() {
    using (Tray tray = new Tray()) {
      tray.Click("Все задачи…");
      tray.Send(Running);
      // Stop all becomes enabled only once a task is running, so the test waits for it.
      tray.Until(() => tray.Get<ToolStripMenuItem>("stopAll").Enabled);
      tray.Click("Стоп все области");
      Assert.Equal("stopAll", tray.Read()["action"]);
      tray.Ui(() => tray.Get<Button>("dashboardStopAll").PerformClick());
      Assert.Equal("stopAll", tray.Read()["action"]);
      // The stop for selected rows sends stopTask with the row's taskId.
      tray.Ui(() => { tray.Get<DataGridView>("grid").Rows[0].Selected = true; tray.Get<Button>("selectedStop").PerformClick(); });
      Dictionary<string, object> command = tray.Read();
      Assert.Equal(new object[] { "stopTask", "t1" }, new[] { command["action"], command["taskId"] });
      MethodInfo cellClick = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance);
      // Clicking the cell at column 7 of row 0 also sends stopTask for that row while it is
      // running.
      DataGridViewCellEventArgs stopCell = new DataGridViewCellEventArgs(7, 0);
      tray.Ui(() => cellClick.Invoke(tray.Get<DataGridView>("grid"), new object[] { stopCell }));
      Assert.Equal("stopTask", tray.Read()["action"]);
      // A task that no longer runs gets no stop.
      tray.Send("{'type':'state','taskId':'t1','status':'stopped'}");
      tray.Until(() => tray.Column("status")[0] == "Остановлена");
      tray.Ui(() => cellClick.Invoke(tray.Get<DataGridView>("grid"), new object[] { stopCell }));
      // The next line read is startCurrent, which shows that the second cell click sent no
      // stopTask.
      tray.Click("Старт — открытая область");
      Assert.Equal("startCurrent", tray.Read()["action"]);
    }
  }

  [Fact]
  public void Job09_RefusedAndUnacknowledgedCommands() {
    using (Tray tray = new Tray()) {
      tray.Click("Старт — открытая область");
      // The ack carries the command's own id with ok false, so its error text becomes an error
      // line in the journal.
      tray.Send("{'type':'ack','id':'" + tray.Read()["id"] + "','ok':false,'error':'Нет открытой области'}");
      tray.Until(() => tray.Journal().Any(line => (string)line["level"] == "error" && (string)line["message"] == "Нет открытой области"));
      // This command gets no ack, and after a timeout the tray writes an "unknown" line naming the
      // action; the wait allows up to 20 s.
      tray.Click("Старт — открытая область");
      tray.Read();
      tray.Until(() => tray.Journal().Any(line => (string)line["level"] == "unknown" && ((string)line["message"]).Contains("«startCurrent»")), 20);
    }
  }

  [Fact]
  public void Job10_ConnectionLossMarksActiveTasksAndListensAgain() {
    using (Tray tray = new Tray()) {
      tray.Click("Все задачи…");
      tray.Send(Running);
      tray.Send("{'type':'state','taskId':'t2','status':'success'}");
      // This command stays pending, since no ack is sent before the pipe drops.
      tray.Click("Старт — открытая область");
      tray.Read();
      // Dropping the pipe marks the running task «Нужно проверить», leaves the successful one
      // alone and clears the pending commands.
      tray.Disconnect();
      tray.Until(() => tray.Column("status").SequenceEqual(new[] { "Нужно проверить", "Успешно" }));
      Assert.Equal(0, tray.Ui(() => tray.Get<System.Collections.IDictionary>("pending").Count));
      Assert.Contains("Связь с Chrome потеряна", (string)tray.Journal().Last()["message"]);
      // The tray listens again, and a new client gets the same greeting.
      tray.Connect();
      Assert.Equal("{\"type\":\"ready\",\"version\":\"1.0\"}", tray.Greeting);
    }
  }

  [Fact]
  public void Job11_SettingsAreSavedReadAtStartAndSent() {
    string home;
    using (Tray tray = new Tray()) {
      home = tray.Home;
      // The settings dialog is modal, so the click is posted and the window is handled once it is
      // visible.
      tray.Post(() => tray.Click("Настройки…"));
      tray.Window("Настройки интеграции", form => {
        form.Controls.OfType<TextBox>().Single().Text = "/data/ОКС.xlsx";
        NumericUpDown[] numbers = form.Controls.OfType<NumericUpDown>().ToArray();
        // The numeric boxes get 10, 11, 12, … in control order.
        for (int index = 0; index < numbers.Length; index++) numbers[index].Value = 10 + index;
        form.Controls.OfType<Button>().Single(button => button.Text == "Сохранить").PerformClick();
      });
      tray.Until(() => File.Exists(Path.Combine(tray.Data, "settings.json")));
    }
    // A second tray on the same home must read the saved settings.json when it starts.
    using (Tray tray = new Tray(home)) {
      tray.Click("Старт — открытая область");
      Dictionary<string, object> settings = Settings(tray.Read());
      // 10 to 13 come back as runsPerGroup, pollSeconds, timeoutMinutes and pauseSeconds, while
      // groupCount and stopOnError are 0 and true.
      Assert.Equal(new object[] { 10, 11, 12, 13, 0, true }, new[] { settings["runsPerGroup"], settings["pollSeconds"], settings["timeoutMinutes"], settings["pauseSeconds"], settings["groupCount"], settings["stopOnError"] });
      tray.Click("Все задачи…");
      Assert.Equal("Локальный список ОКС: /data/ОКС.xlsx", Text(tray, "workbookLabel"));
    }
  }

  [Fact]
  public void Job12_JournalRotatesAndShowsTheLast500Entries() {
    using (Tray tray = new Tray()) {
      string journal = Path.Combine(tray.Data, "journal.jsonl");
      // 600 entries are written directly to the file, more than the viewer shows.
      File.WriteAllLines(journal, Enumerable.Range(0, 600).Select(index => "{\"at\":\"t\",\"level\":\"info\",\"message\":\"запись " + index + "\"}"));
      tray.Click("Журнал…");
      tray.Window("Syncer — журнал", form => {
        string[] lines = form.Controls.OfType<TextBox>().Single().Lines.Where(line => line.Length > 0).ToArray();
        // The viewer keeps the last 500 of 600, so it runs from «запись 100» to «запись 599», each
        // shown as time, two spaces, [level] and message.
        Assert.Equal(new[] { "t  [info] запись 100", "t  [info] запись 599" }, new[] { lines.First(), lines.Last() });
        Assert.Equal(500, lines.Length);
        form.Close();
      });
      // Appending 5242880 bytes (5 × 1024 × 1024) makes the file large enough that the next write
      // moves it to journal.old.
      File.AppendAllText(journal, new string('x', 5242880));
      tray.Send("{'type':'log','level':'info','message':'после переноса'}");
      // After the move the new journal holds only the line that triggered it.
      tray.Until(() => File.Exists(journal + ".old") && tray.Journal().Count == 1);
    }
  }

  [Fact]
  public void Job13_InstructionOpensReadmeFromTheProgramFolder() {
    string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), opened = Path.Combine(bin, "opened");
    Directory.CreateDirectory(bin);
    // This shell script, placed first on PATH, replaces xdg-open and records the path it was asked
    // to open.
    File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
    System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
    string path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    try {
      using (Tray tray = new Tray()) {
        tray.Click("Инструкция");
        tray.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim().Length > 0);
        string page = File.ReadAllText(opened).Trim();
        // The instruction item opens README.html from the program's own folder, and the page
        // mentions «ID ОКС».
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.html"), page);
        Assert.Contains("ID ОКС", File.ReadAllText(page));
      }
    } finally { Environment.SetEnvironmentVariable("PATH", path); }
  }

  [Fact]
  public void Job14_ExitStopsAllAndEnds() {
    Tray tray = new Tray();
    tray.Click("Выход");
    // Выход first sends stopAll and writes a journal line starting with "Выход".
    Assert.Equal("stopAll", tray.Read()["action"]);
    Assert.StartsWith("Выход", (string)tray.Journal().Last()["message"]);
    // The message loop has already ended or is ending, and Dispose waits for it before closing the
    // pipe.
    tray.Dispose();
    // Ending hides the tray icon.
    Assert.False(tray.Get<NotifyIcon>("icon").Visible);
  }
}
