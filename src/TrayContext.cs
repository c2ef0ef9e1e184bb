/*
 * Runs a tray-resident helper that relays commands to a browser extension over a named pipe and
 * shows the state of per-area automation tasks in a tray menu, a dashboard grid, a journal viewer
 * and a settings dialog. A background thread owns the pipe. It accepts one client at a time, reads
 * newline-delimited JSON, and posts each message to the UI thread through Ui, where Receive merges
 * it into the task table and refreshes the controls. Outgoing commands are written under the gate
 * lock and held in pending until an ack arrives or a one-second timer expires them after 15
 * seconds. Settings and a JSON-lines journal live in a per-user local data folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Apart from the pipe thread and the lookup thread, every member runs on the UI thread, so the
/// dictionaries below are read and changed without locking.
/// </summary>
sealed class TrayContext : ApplicationContext {
  readonly NotifyIcon icon = new NotifyIcon();
  /// <summary>
  /// Hidden form used only as a BeginInvoke target for marshalling work from background threads
  /// onto the UI thread.
  /// </summary>
  readonly Form dispatcher = new Form();
  /// <summary>
  /// Guards writer and pipe, which the pipe thread sets and clears while the UI thread writes
  /// commands and Exit disposes the pipe.
  /// </summary>
  readonly object gate = new object();
  readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EldadexIntegrationHelper");
  string LogPath { get { return Path.Combine(dataDir, "journal.jsonl"); } }
  string SettingsPath { get { return Path.Combine(dataDir, "settings.json"); } }
  readonly ToolStripMenuItem connection = new ToolStripMenuItem("Chrome: не подключён");
  readonly ToolStripMenuItem start = new ToolStripMenuItem("Старт — открытая область");
  readonly ToolStripMenuItem stopAll = new ToolStripMenuItem("Стоп все области");
  readonly ToolStripMenuItem summary = new ToolStripMenuItem("Готов к работе");
  /// <summary>
  /// Keyed by TaskIdentity: the taskId, or the url when a message has no taskId. Each value is the
  /// merged bag of every field received for that task.
  /// </summary>
  readonly Dictionary<string, Dictionary<string, object>> tasks = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
  /// <summary>
  /// Commands sent but not yet acknowledged, keyed by the command id written into the outgoing
  /// JSON.
  /// </summary>
  readonly Dictionary<string, PendingCommand> pending = new Dictionary<string, PendingCommand>(StringComparer.Ordinal);
  readonly Dictionary<string, object> settings = new Dictionary<string, object>();
  /// <summary>
  /// A Forms timer ticks on the UI thread, so CheckAcknowledgements can touch pending without the
  /// gate lock.
  /// </summary>
  readonly System.Windows.Forms.Timer ackTimer = new System.Windows.Forms.Timer { Interval = 1000 };
  StreamWriter writer;
  NamedPipeServerStream pipe;
  /// <summary>
  /// Volatile because the pipe thread polls it to decide whether to keep rebuilding the pipe.
  /// </summary>
  volatile bool exiting;
  bool connected;
  bool lookingUp;
  bool serverPaired;
  bool serverReady;
  /// <summary>
  /// Bumped for each local lookup and by CancelLookup. A lookup result whose captured generation no
  /// longer matches is dropped.
  /// </summary>
  int lookupGeneration;

  Form dashboard;
  DataGridView grid;
  TextBox oksInput;
  Button openButton;
  Button currentButton;
  Button dashboardStopAll;
  Button selectedStop;
  Label dashboardConnection;
  Label workbookLabel;
  Label detailLabel;

  /// <summary>
  /// Returns an empty string when the key is missing. A value loaded from JSON may be any type,
  /// hence Convert.ToString.
  /// </summary>
  string WorkbookPath {
    get {
      object value;
      return settings.TryGetValue("workbookPath", out value) ? Convert.ToString(value) : "";
    }
  }

  /// <summary>
  /// A fresh serializer per call. The 1,048,576 length cap matches the per-line limit the pipe
  /// reader enforces.
  /// </summary>
  static JavaScriptSerializer Json() {
    return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 32 };
  }

  /// <summary>
  /// Builds defaults, then overlays saved settings, then the tray UI, and only then starts the pipe
  /// thread, so incoming messages always find the controls in place.
  /// </summary>
  public TrayContext() {
    Directory.CreateDirectory(dataDir);
    // Creating the control and reading Handle forces the window handle to exist, so BeginInvoke
    // calls from the pipe thread work before any window is shown.
    dispatcher.CreateControl();
    IntPtr ignored = dispatcher.Handle;
    settings["runsPerGroup"] = 5;
    settings["pollSeconds"] = 5;
    settings["timeoutMinutes"] = 60;
    settings["pauseSeconds"] = 3;
    settings["groupCount"] = 0;
    settings["workbookPath"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Norneren Плюс", "общий список ОКС_ОД.xlsx");
    // Saved values replace defaults key by key. Keys missing from the file keep their defaults,
    // and extra keys are kept and saved again later. A missing or unparsable file leaves every
    // default unchanged.
    try { if (File.Exists(SettingsPath)) foreach (KeyValuePair<string, object> saved in Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath))) settings[saved.Key] = saved.Value; } catch { }

    ContextMenuStrip menu = new ContextMenuStrip();
    connection.Enabled = false;
    summary.Enabled = false;
    menu.Items.Add(connection);
    menu.Items.Add(summary);
    menu.Items.Add(new ToolStripSeparator());
    // ShowDashboard must run first because oksInput is created only by CreateDashboard.
    menu.Items.Add("Открыть по ID ОКС…", null, delegate { ShowDashboard(); oksInput.Focus(); });
    menu.Items.Add("Все задачи…", null, delegate { ShowDashboard(); });
    menu.Items.Add(start);
    menu.Items.Add(stopAll);
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Настройки…", null, delegate { ShowSettings(); });
    menu.Items.Add("Журнал…", null, delegate { ShowJournal(); });
    menu.Items.Add("Инструкция", null, delegate { OpenInstruction(); });
    menu.Items.Add(new ToolStripSeparator());
    menu.Items.Add("Выход", null, delegate { Exit(); });
    start.Click += delegate { SendCommand("startCurrent", null); };
    stopAll.Click += delegate { SendCommand("stopAll", null); };

    icon.Text = "Syncer";
    icon.Icon = SystemIcons.Application;
    icon.ContextMenuStrip = menu;
    icon.Visible = true;
    icon.DoubleClick += delegate { ShowDashboard(); };
    icon.BalloonTipClicked += delegate { ShowDashboard(); };
    ackTimer.Tick += delegate { CheckAcknowledgements(); };
    ackTimer.Start();
    RefreshControls();
    // A background thread, so it never keeps the process alive after the message loop ends.
    new Thread(Server) { IsBackground = true }.Start();
    Notify("Помощник в трее", "Двойной клик — задачи и запуск по ID ОКС. Подключи расширение в Chrome.", false);
  }

  /// <summary>
  /// Posts the action to the UI thread. After exit has begun, or if the dispatcher is already
  /// disposed, the action is silently dropped.
  /// </summary>
  void Ui(Action action) {
    if (exiting) return;
    try { dispatcher.BeginInvoke(action); } catch { }
  }

  /// <summary>
  /// Each pass creates one pipe, serves one client until end of stream or any failure, then clears
  /// the shared writer, reports the loss and retries after 500 ms. Any exception, including
  /// malformed JSON or an oversized line, ends only the current connection.
  /// </summary>
  void Server() {
    while (!exiting) {
      try {
        PipeSecurity security = Environment.OSVersion.Platform == PlatformID.Win32NT ? new PipeSecurity() : null;
        // Inherited rules are removed, and only the current user's SID gets access. Where the
        // platform is not Windows, the pipe is made without a PipeSecurity.
        if (security != null) security.SetAccessRuleProtection(true, false);
        if (security != null) security.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // A maximum of one instance means a second client cannot connect while one is served. A
        // new pipe is created for every connection.
        NamedPipeServerStream server = new NamedPipeServerStream(NativeHost.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        // Stored so that Exit can dispose it, which unblocks WaitForConnection or a pending read
        // on this thread.
        lock (gate) { pipe = server; }
        using (NamedPipeServerStream ignored = server) {
          server.WaitForConnection();
          StreamWriter outWriter = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
          // The ready line is the first thing the client receives. It is written under the lock
          // that SendCommand also takes, so the writes never interleave.
          lock (gate) { writer = outWriter; writer.WriteLine("{\"type\":\"ready\",\"version\":\"1.0\"}"); }
          Ui(delegate { connected = true; RefreshControls(); });
          // The decoder throws on invalid UTF-8, so a corrupt byte drops the connection rather
          // than yielding replacement characters.
          StreamReader inReader = new StreamReader(server, new UTF8Encoding(false, true));
          while (!exiting) {
            StringBuilder message = new StringBuilder();
            int value;
            // Reads character by character up to a newline. Carriage returns are dropped, so
            // CRLF-terminated lines parse the same as LF ones.
            while ((value = inReader.Read()) != -1 && value != '\n') {
              if (message.Length >= 1048576) throw new InvalidDataException();
              if (value != '\r') message.Append((char)value);
            }
            // At end of stream, any partial line without a trailing newline is discarded.
            if (value == -1) break;
            Dictionary<string, object> received = Json().Deserialize<Dictionary<string, object>>(message.ToString());
            // received is declared inside the loop, so each posted delegate captures its own
            // message.
            Ui(delegate { Receive(received); });
          }
        }
      } catch { }
      // Cleared before ConnectionLost runs, so a SendCommand issued meanwhile fails at once
      // instead of writing to a dead pipe.
      lock (gate) { writer = null; pipe = null; }
      Ui(ConnectionLost);
      Thread.Sleep(500);
    }
  }

  /// <summary>
  /// Because the outcome on the other side can no longer be observed, running or preparing tasks
  /// become unknown, and pending commands are dropped so they raise no acknowledgement timeouts.
  /// This also runs after every failed pipe pass, even one that never connected. The balloon
  /// appears only when at least one task was active.
  /// </summary>
  void ConnectionLost() {
    connected = false;
    serverPaired = false;
    serverReady = false;
    CancelLookup();
    pending.Clear();
    int active = 0;
    foreach (Dictionary<string, object> task in tasks.Values) if (IsActive(task)) {
      task["status"] = "unknown";
      task["message"] = "Связь с Chrome потеряна. Новые запуски остановлены; текущая обработка на сервере могла продолжиться.";
      WriteStateLog(task);
      active++;
    }
    RefreshControls();
    RefreshRows();
    if (active > 0) Notify("Связь с Chrome потеряна", "Остановлены новые запуски в областях: " + active + ". Проверь текущие серверные обработки в 1С.", true);
  }

  /// <summary>
  /// A missing key and a null value both give an empty string, so callers compare against "" rather
  /// than null.
  /// </summary>
  static string Field(Dictionary<string, object> value, string key) {
    object result;
    return value.TryGetValue(key, out result) && result != null ? Convert.ToString(result) : "";
  }

  static bool IsActive(Dictionary<string, object> task) { string status = Field(task, "status"); return status == "running" || status == "preparing"; }
  /// <summary>
  /// Falls back to the url, so a task reported without a taskId is still tracked under its url.
  /// </summary>
  static string TaskIdentity(Dictionary<string, object> value) { string taskId = Field(value, "taskId"); return taskId.Length > 0 ? taskId : Field(value, "url"); }

  /// <summary>
  /// Takes the third path segment when the first two match fixed literals. For a path
  /// "/app/&lt;literal&gt;/1234/x", Split gives "", "app", "&lt;literal&gt;", "1234", "x", so the
  /// result is "1234". A relative or unparsable url, or a shorter path, gives "".
  /// </summary>
  static string AreaNumber(string url) {
    Uri uri;
    if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return "";
    string[] parts = uri.AbsolutePath.Split('/');
    return parts.Length > 3 && parts[1] == "app" && parts[2] == "eldadex" ? parts[3] : "";
  }

  /// <summary>
  /// Any other status, including an empty one, falls through to the default label.
  /// </summary>
  static string StateLabel(string state) {
    switch (state) {
      case "running": return "Работает";
      case "preparing": return "Подготовка";
      case "success": return "Успешно";
      case "error": return "Ошибка";
      case "unknown": return "Нужно проверить";
      case "stopped": return "Остановлена";
      default: return "Готово";
    }
  }

  /// <summary>
  /// Prefers title, then tabTitle, then a label built from the area number, then a generic label
  /// when the url has no area.
  /// </summary>
  static string DisplayTitle(Dictionary<string, object> task) {
    string title = Field(task, "title");
    if (title.Length == 0) title = Field(task, "tabTitle");
    if (title.Length > 0) return title;
    string area = AreaNumber(Field(task, "url"));
    return area.Length > 0 ? "Область " + area : "Открытая область";
  }

  static string TaskDescription(Dictionary<string, object> task) {
    string area = AreaNumber(Field(task, "url"));
    string title = DisplayTitle(task);
    return (area.Length > 0 ? "ОД " + area + " — " : "") + title;
  }

  /// <summary>
  /// Dispatches on the message type. Unrecognised types are ignored.
  /// </summary>
  void Receive(Dictionary<string, object> message) {
    string type = Field(message, "type");
    if (type == "serverConnection") {
      object paired; object ready;
      // Only a real JSON boolean true counts, so a string "true" or a missing field leaves the
      // flag false.
      serverPaired = message.TryGetValue("paired", out paired) && paired is bool && (bool)paired;
      serverReady = message.TryGetValue("connected", out ready) && ready is bool && (bool)ready;
      RefreshControls();
      return;
    }
    if (type == "hello") {
      connected = true;
      RefreshControls();
      return;
    }
    if (type == "ack") {
      PendingCommand command;
      // An ack for an unknown id is ignored, for example one that already expired or was sent
      // before a reconnect.
      if (pending.TryGetValue(Field(message, "id"), out command)) {
        pending.Remove(Field(message, "id"));
        object ok;
        // Only an explicit ok:false is treated as failure. An ack without ok counts as success.
        // The error text falls back from error to message to a generic text.
        bool commandFailed = message.TryGetValue("ok", out ok) && ok is bool && !(bool)ok;
        if (commandFailed) { string error = Field(message, "error"); if (error.Length == 0) error = Field(message, "message"); if (error.Length == 0) error = "Chrome отклонил команду. Проверь область данных."; WriteLog("error", error, command.TaskId, null); Notify("Команда не выполнена", error, true); }
      }
      RefreshControls();
      return;
    }
    if (type == "snapshot") {
      object snapshotTasks;
      // A snapshot replaces the whole task table. Items are applied without notify, so they write
      // no journal entries or balloons, and items that are not objects are skipped.
      if (message.TryGetValue("tasks", out snapshotTasks) && snapshotTasks is System.Collections.IEnumerable) { tasks.Clear(); foreach (object item in (System.Collections.IEnumerable)snapshotTasks) { Dictionary<string, object> task = item as Dictionary<string, object>; if (task != null) ApplyState(task, false); } RefreshRows(); RefreshControls(); }
      return;
    }
    if (type == "taskRemoved") { tasks.Remove(Field(message, "taskId")); RefreshRows(); RefreshControls(); return; }
    if (type == "state") { ApplyState(message, true); return; }
    if (type == "log") WriteLog(Field(message, "level"), Field(message, "message"), Field(message, "taskId"), message);
  }

  /// <summary>
  /// Merges a state message into the stored task. Changes to status, message, group, run or
  /// totalRuns are journaled when notify is set, and error or unknown statuses also raise a
  /// balloon.
  /// </summary>
  void ApplyState(Dictionary<string, object> state, bool notify) {
    string taskId = TaskIdentity(state);
    // A state without any identity cannot be stored, so it is only journaled.
    if (taskId.Length == 0) { if (notify) WriteLog(Field(state, "status"), Field(state, "message"), "", state); return; }
    Dictionary<string, object> task;
    if (!tasks.TryGetValue(taskId, out task)) { task = new Dictionary<string, object>(); tasks[taskId] = task; }
    // Fingerprint of the five fields that matter for the journal. Repeated identical updates, or
    // changes only to other fields such as the title, leave it unchanged and write nothing.
    string previous = Field(task, "status") + "|" + Field(task, "message") + "|" + Field(task, "group") + "|" + Field(task, "run") + "|" + Field(task, "totalRuns");
    // Fields absent from this message keep their earlier values.
    foreach (KeyValuePair<string, object> field in state) task[field.Key] = field.Value;
    // Stores the identity back, so a url-keyed task resolves to the same key on later lookups.
    task["taskId"] = taskId;
    string current = Field(task, "status") + "|" + Field(task, "message") + "|" + Field(task, "group") + "|" + Field(task, "run") + "|" + Field(task, "totalRuns");
    if (notify && current != previous) {
      WriteStateLog(task);
      string status = Field(task, "status");
      if (status == "error" || status == "unknown") Notify("Интеграция остановлена — ОД " + AreaNumber(Field(task, "url")), TaskDescription(task) + "\n" + Field(task, "message"), true);
    }
    RefreshRows();
    RefreshControls();
  }

  /// <summary>
  /// groupCount is always sent as 0 and stopOnError as true, whatever the stored settings hold. The
  /// other values fall back to defaults when unreadable.
  /// </summary>
  Dictionary<string, object> AutomationSettings() {
    return new Dictionary<string, object> { { "runsPerGroup", Setting("runsPerGroup", 5) }, { "pollSeconds", Setting("pollSeconds", 5) }, { "timeoutMinutes", Setting("timeoutMinutes", 60) }, { "pauseSeconds", Setting("pauseSeconds", 3) }, { "groupCount", 0 }, { "stopOnError", true } };
  }

  /// <summary>
  /// Returns true only when the line was written, and callers clear the ID box only then. Fields in
  /// extra overwrite same-named base fields.
  /// </summary>
  bool SendCommand(string action, Dictionary<string, object> extra) {
    // Stopping everything also abandons any local Excel lookup in flight, so its result will not
    // open an area afterwards.
    if (action == "stopAll") CancelLookup();
    string id = Guid.NewGuid().ToString("N");
    Dictionary<string, object> value = new Dictionary<string, object> { { "type", "command" }, { "id", id }, { "action", action }, { "settings", AutomationSettings() } };
    if (extra != null) foreach (KeyValuePair<string, object> field in extra) value[field.Key] = field.Value;
    try {
      // With no connected client the writer is null, and the thrown IOException takes the same
      // path as a failed write.
      lock (gate) { if (writer == null) throw new IOException(); writer.WriteLine(Json().Serialize(value)); }
      string taskId = extra != null ? TaskIdentity(extra) : "";
      // Tracked only after a successful write. It expires 15 seconds later, checked on the next
      // one-second tick.
      pending[id] = new PendingCommand { Action = action, TaskId = taskId, Deadline = DateTime.UtcNow.AddSeconds(15) };
      WriteLog("info", "Команда: " + action, taskId, extra);
      RefreshControls();
      return true;
    } catch {
      Notify("Нет подключения к Chrome", "Открой значок расширения «Syncer» и нажми «Подключить трей».", true);
      RefreshControls();
      return false;
    }
  }

  /// <summary>
  /// Expired ids are collected first because removing entries while enumerating the dictionary
  /// would throw.
  /// </summary>
  void CheckAcknowledgements() {
    List<string> expired = new List<string>();
    foreach (KeyValuePair<string, PendingCommand> item in pending) if (item.Value.Deadline <= DateTime.UtcNow) expired.Add(item.Key);
    foreach (string id in expired) { PendingCommand command = pending[id]; pending.Remove(id); string error = "Chrome не подтвердил команду «" + command.Action + "». Проверь состояние задачи и подключение расширения."; WriteLog("unknown", error, command.TaskId, null); Notify("Команда не подтверждена", error, true); }
    if (expired.Count > 0) RefreshControls();
  }

  /// <summary>
  /// Recomputes counts from the task table and updates the tray menu and icon every time. The
  /// dashboard controls are updated only while the dashboard exists.
  /// </summary>
  void RefreshControls() {
    int active = 0, attention = 0;
    bool startingLookup = false;
    foreach (Dictionary<string, object> task in tasks.Values) { if (IsActive(task)) active++; if (Field(task, "status") == "error" || Field(task, "status") == "unknown") attention++; }
    // Pending open or start commands count as in-flight work, so Stop all stays enabled before any
    // task reports itself active.
    foreach (PendingCommand command in pending.Values) if (command.Action == "openArea" || command.Action == "openOks" || command.Action == "startCurrent") startingLookup = true;
    connection.Text = connected ? "Chrome: подключён" : "Chrome: не подключён";
    summary.Text = "Работает областей: " + active + (attention > 0 ? "; требуют проверки: " + attention : "");
    start.Enabled = connected;
    stopAll.Enabled = connected && (active > 0 || lookingUp || startingLookup);
    // Attention outranks activity: one task in error or unknown shows the warning icon even while
    // others run.
    icon.Icon = attention > 0 ? SystemIcons.Warning : active > 0 ? SystemIcons.Information : SystemIcons.Application;
    icon.Text = "1С: работает " + active + ", требуют проверки " + attention;
    if (dashboard == null || dashboard.IsDisposed) return;
    dashboardConnection.Text = connection.Text + "   ·   " + summary.Text;
    dashboardConnection.ForeColor = connected ? Color.FromArgb(37, 103, 68) : Color.FromArgb(144, 81, 27);
    openButton.Enabled = connected && !lookingUp;
    currentButton.Enabled = connected;
    dashboardStopAll.Enabled = stopAll.Enabled;
    openButton.Text = lookingUp ? "Ищу в Excel…" : "Открыть и запустить";
    // With server pairing the label shows the registry connection. Otherwise it shows the local
    // workbook path that OpenById will search.
    workbookLabel.Text = serverPaired ? "Реестр: registry.example" + (serverReady ? " — подключён" : " — подключи сервер в расширении") : "Локальный список ОКС: " + WorkbookPath;
    UpdateSelection();
  }

  /// <summary>
  /// Reconciles grid rows with the task table in place, matching rows by their Tag key, so the
  /// selection survives. Rows left unmatched belong to removed tasks and are deleted at the end.
  /// </summary>
  void RefreshRows() {
    if (grid == null || grid.IsDisposed) return;
    string selected = grid.SelectedRows.Count > 0 ? Convert.ToString(grid.SelectedRows[0].Tag) : "";
    Dictionary<string, DataGridViewRow> rows = new Dictionary<string, DataGridViewRow>(StringComparer.Ordinal);
    foreach (DataGridViewRow row in grid.Rows) rows[Convert.ToString(row.Tag)] = row;
    foreach (KeyValuePair<string, Dictionary<string, object>> item in tasks) {
      Dictionary<string, object> task = item.Value;
      DataGridViewRow row;
      // A task with no row yet gets a new one tagged with its key.
      if (!rows.TryGetValue(item.Key, out row)) { int index = grid.Rows.Add(); row = grid.Rows[index]; row.Tag = item.Key; }
      row.Cells["title"].Value = DisplayTitle(task);
      row.Cells["oksId"].Value = Field(task, "oksId");
      row.Cells["area"].Value = AreaNumber(Field(task, "url"));
      row.Cells["group"].Value = Field(task, "group");
      row.Cells["run"].Value = Field(task, "run");
      row.Cells["totalRuns"].Value = Field(task, "totalRuns");
      row.Cells["status"].Value = StateLabel(Field(task, "status"));
      row.Cells["stop"].Value = IsActive(task) ? "Стоп" : "—";
      string status = Field(task, "status");
      row.DefaultCellStyle.BackColor = status == "error" ? Color.FromArgb(255, 233, 230) : status == "unknown" ? Color.FromArgb(255, 245, 216) : IsActive(task) ? Color.FromArgb(235, 245, 253) : Color.White;
      foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = Field(task, "message");
      // Restores the selection captured before the update, matched by key rather than by row
      // index.
      if (item.Key == selected) row.Selected = true;
      rows.Remove(item.Key);
    }
    foreach (DataGridViewRow row in rows.Values) grid.Rows.Remove(row);
    UpdateSelection();
  }

  /// <summary>
  /// Returns null when the dashboard was never built, nothing is selected, or the selected task has
  /// since been removed.
  /// </summary>
  Dictionary<string, object> SelectedTask() {
    if (grid == null || grid.SelectedRows.Count == 0) return null;
    Dictionary<string, object> task;
    return tasks.TryGetValue(Convert.ToString(grid.SelectedRows[0].Tag), out task) ? task : null;
  }

  void UpdateSelection() {
    // Guards calls made before the footer controls exist, such as selection events raised while
    // the dashboard is still being built.
    if (selectedStop == null || detailLabel == null) return;
    Dictionary<string, object> task = SelectedTask();
    selectedStop.Enabled = connected && task != null && IsActive(task);
    detailLabel.Text = task == null ? "Каждая область работает независимо. «Стоп» прекращает последующие запуски; текущая серверная обработка может продолжиться." : TaskDescription(task) + " — " + Field(task, "message");
  }

  void StopSelected() {
    Dictionary<string, object> task = SelectedTask();
    if (task != null && IsActive(task)) SendCommand("stopTask", new Dictionary<string, object> { { "taskId", TaskIdentity(task) } });
  }

  /// <summary>
  /// The dashboard is created lazily and rebuilt if it was disposed. Otherwise the hidden instance
  /// is shown again with its state kept.
  /// </summary>
  void ShowDashboard() {
    if (dashboard == null || dashboard.IsDisposed) CreateDashboard();
    dashboard.Show();
    dashboard.WindowState = FormWindowState.Normal;
    dashboard.Activate();
  }

  void CreateDashboard() {
    dashboard = new Form { Text = "Syncer — области данных", Width = 1180, Height = 540, MinimumSize = new Size(1000, 420), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 9F), BackColor = Color.White };
    Panel header = new Panel { Dock = DockStyle.Top, Width = dashboard.ClientSize.Width, Height = 137, Padding = new Padding(16), BackColor = Color.FromArgb(246, 248, 251) };
    header.Controls.Add(new Label { Text = "Интеграции по областям", Left = 16, Top = 12, Width = 540, Height = 28, Font = new Font("Segoe UI", 13F, FontStyle.Bold) });
    dashboardConnection = new Label { Left = 16, Top = 42, Width = 1100, Height = 22, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    header.Controls.Add(dashboardConnection);
    header.Controls.Add(new Label { Text = "ID ОКС", Left = 16, Top = 76, Width = 65, Height = 24 });
    oksInput = new TextBox { Left = 82, Top = 72, Width = 610, Height = 27, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    openButton = new Button { Text = "Открыть и запустить", Left = 704, Top = 70, Width = 195, Height = 31, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    currentButton = new Button { Text = "Старт открытой области", Left = 907, Top = 70, Width = 235, Height = 31, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    openButton.Click += delegate { OpenById(); };
    currentButton.Click += delegate { SendCommand("startCurrent", null); };
    oksInput.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OpenById(); } };
    header.Controls.Add(oksInput); header.Controls.Add(openButton); header.Controls.Add(currentButton);
    workbookLabel = new Label { Left = 16, Top = 110, Width = 1100, Height = 21, AutoEllipsis = true, ForeColor = Color.FromArgb(85, 97, 114), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    header.Controls.Add(workbookLabel);

    // Read-only, single full-row selection, so SelectedTask always reads the first selected row.
    grid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None, RowTemplate = { Height = 31 }, EnableHeadersVisualStyles = false };
    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 240, 246);
    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(44, 56, 71);
    grid.ColumnHeadersHeight = 34;
    string[] names = new string[] { "title", "oksId", "area", "group", "run", "totalRuns", "status" };
    string[] headers = new string[] { "Объект", "ID ОКС", "ОД", "Группа", "Запуск", "Всего", "Состояние" };
    int[] widths = new int[] { 245, 275, 55, 70, 70, 65, 135 };
    for (int index = 0; index < names.Length; index++) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = names[index], HeaderText = headers[index], Width = widths[index], SortMode = DataGridViewColumnSortMode.NotSortable });
    grid.Columns.Add(new DataGridViewButtonColumn { Name = "stop", HeaderText = "", Width = 80 });
    grid.SelectionChanged += delegate { UpdateSelection(); };
    // A click on the stop button selects that row first, so the same StopSelected path as the
    // footer button decides what to stop.
    grid.CellContentClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["stop"].Index) { grid.ClearSelection(); grid.Rows[e.RowIndex].Selected = true; StopSelected(); } };

    Panel footer = new Panel { Dock = DockStyle.Bottom, Width = dashboard.ClientSize.Width, Height = 91, BackColor = Color.FromArgb(246, 248, 251) };
    detailLabel = new Label { Left = 16, Top = 9, Height = 33, Width = 1125, AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    selectedStop = new Button { Text = "Стоп выбранной", Left = 16, Top = 48, Width = 145, Height = 30 };
    dashboardStopAll = new Button { Text = "Стоп все", Left = 170, Top = 48, Width = 110, Height = 30 };
    Button settingsButton = new Button { Text = "Настройки…", Left = 825, Top = 48, Width = 145, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    Button journalButton = new Button { Text = "Журнал…", Left = 980, Top = 48, Width = 160, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    selectedStop.Click += delegate { StopSelected(); };
    dashboardStopAll.Click += delegate { SendCommand("stopAll", null); };
    settingsButton.Click += delegate { ShowSettings(); };
    journalButton.Click += delegate { ShowJournal(); };
    footer.Controls.Add(detailLabel); footer.Controls.Add(selectedStop); footer.Controls.Add(dashboardStopAll); footer.Controls.Add(settingsButton); footer.Controls.Add(journalButton);

    // The fill control is added before the docked panels. Forms docks the last-added control
    // first, so the header and footer take their edges and the grid fills the rest.
    dashboard.Controls.Add(grid);
    dashboard.Controls.Add(footer);
    dashboard.Controls.Add(header);
    // A user close only hides the window, so the grid and its references stay valid. Other close
    // reasons, or closing during exit, let it close.
    dashboard.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; dashboard.Hide(); } };
    RefreshRows();
    RefreshControls();
  }

  /// <summary>
  /// Validates the ID, then either asks the extension to resolve it through the paired server or
  /// searches the local workbook on a background thread and sends openArea with the result.
  /// </summary>
  void OpenById() {
    // While a local lookup is running, a second request is ignored.
    if (lookingUp) return;
    if (!connected) { Notify("Нет подключения к Chrome", "Подключи расширение к программе в трее.", true); return; }
    string value = oksInput.Text.Trim();
    Guid oksId;
    // Guid.TryParse accepts several layouts, such as braces or no hyphens. The "D" format then
    // normalises to 36 lowercase characters with hyphens, for example "{ABCDEF01-…}" becomes
    // "abcdef01-…".
    if (!Guid.TryParse(value, out oksId)) { MessageBox.Show(dashboard, "Введи ID ОКС в формате UUID — 36 символов с дефисами.", "ID ОКС", MessageBoxButtons.OK, MessageBoxIcon.Information); oksInput.Focus(); return; }
    string normalizedId = oksId.ToString("D");
    // Captured on the UI thread before the lookup thread starts, so a settings change during the
    // search does not affect it.
    string path = WorkbookPath;
    if (serverPaired) {
      if (!serverReady) { Notify("Syncer не подключён", "Открой расширение и подключи устройство к серверу для поиска в общем реестре.", true); return; }
      if (SendCommand("openOks", new Dictionary<string, object> { { "oksId", normalizedId } })) { oksInput.Text = ""; oksInput.Focus(); }
      return;
    }
    lookingUp = true;
    int generation = ++lookupGeneration;
    RefreshControls();
    new Thread(delegate() {
      try {
        AreaLookupResult found = AreaLookup.Find(path, normalizedId);
        Ui(delegate {
          // Drops a result from a cancelled or superseded lookup. CancelLookup has already cleared
          // lookingUp in that case.
          if (generation != lookupGeneration || !connected) return;
          lookingUp = false;
          RefreshControls();
          Dictionary<string, object> extra = new Dictionary<string, object> { { "url", found.Url }, { "oksId", normalizedId }, { "title", found.Title } };
          // The url is passed as the task id, which matches how TaskIdentity keys tasks that lack
          // a taskId.
          WriteLog("info", "ID ОКС найден в сохранённом Excel: лист «" + found.Sheet + "», строка " + found.Row + ".", found.Url, extra);
          if (SendCommand("openArea", extra)) { oksInput.Text = ""; oksInput.Focus(); }
        });
      } catch (Exception exception) { Ui(delegate { if (generation != lookupGeneration || !connected) return; lookingUp = false; RefreshControls(); WriteLog("error", "Поиск ID ОКС " + normalizedId + ": " + exception.Message, "", null); MessageBox.Show(dashboard, exception.Message, "Не удалось открыть область", MessageBoxButtons.OK, MessageBoxIcon.Warning); oksInput.Focus(); }); }
    }) { IsBackground = true }.Start();
  }

  /// <summary>
  /// Invalidates any lookup in flight by advancing the generation, and re-enables the open button.
  /// </summary>
  void CancelLookup() {
    lookupGeneration++;
    lookingUp = false;
  }
  void WriteStateLog(Dictionary<string, object> task) { WriteLog(Field(task, "status"), TaskDescription(task) + ": " + Field(task, "message"), TaskIdentity(task), task); }

  /// <summary>
  /// Appends one JSON object per line. Past 5,242,880 bytes the log is renamed to a single ".old"
  /// file, replacing any previous one. Every failure is swallowed, so logging never interrupts the
  /// caller.
  /// </summary>
  void WriteLog(string level, string message, string taskId, Dictionary<string, object> context) {
    try {
      if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 5242880) { string old = LogPath + ".old"; if (File.Exists(old)) File.Delete(old); File.Move(LogPath, old); }
      var entry = new Dictionary<string, object> { { "at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "level", level }, { "message", message }, { "taskId", taskId } };
      // Only these context keys are copied into the entry, so large or unrelated message fields
      // stay out of the journal.
      if (context != null) foreach (string key in new string[] { "url", "oksId", "title", "group", "run", "totalRuns", "tabId" }) { object item; if (context.TryGetValue(key, out item)) entry[key] = item; }
      File.AppendAllText(LogPath, Json().Serialize(entry) + Environment.NewLine, new UTF8Encoding(false));
    } catch { }
  }

  /// <summary>
  /// Title and text are cut to 63 and 250 characters before the balloon is shown.
  /// </summary>
  void Notify(string title, string text, bool error) {
    if (title.Length > 63) title = title.Substring(0, 63);
    if (text.Length > 250) text = text.Substring(0, 250);
    icon.ShowBalloonTip(8000, title, text, error ? ToolTipIcon.Warning : ToolTipIcon.Info);
  }

  void OpenInstruction() {
    // Mono's shell execute never reaches xdg-open, so where the platform is not Windows the page is
    // handed to xdg-open directly.
    string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.html");
    // The page is expected next to the executable. A failure to start it is shown as a balloon
    // rather than thrown.
    try { if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(page); else Process.Start("xdg-open", "\"" + page + "\""); }
    catch (Exception error) { Notify("Не удалось открыть инструкцию", error.Message, true); }
  }

  /// <summary>
  /// Shows the last 500 lines of the current log only, not the rotated file. Lines that fail to
  /// parse are skipped, and the view scrolls to the newest entry.
  /// </summary>
  void ShowJournal() {
    Form viewer = new Form { Text = "Syncer — журнал", Width = 1050, Height = 480, StartPosition = FormStartPosition.CenterScreen };
    TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 10), WordWrap = false };
    try {
      if (File.Exists(LogPath)) {
        string[] lines = File.ReadAllLines(LogPath);
        StringBuilder builder = new StringBuilder();
        for (int index = Math.Max(0, lines.Length - 500); index < lines.Length; index++) {
          try { Dictionary<string, object> row = Json().Deserialize<Dictionary<string, object>>(lines[index]); builder.AppendLine(Field(row, "at") + "  [" + Field(row, "level") + "] " + Field(row, "message")); } catch { }
        }
        text.Text = builder.ToString();
      }
    } catch { }
    viewer.Controls.Add(text); viewer.Show(); text.SelectionStart = text.TextLength; text.ScrollToCaret();
  }

  /// <summary>
  /// A missing key, a non-numeric value or an out-of-range number all throw inside Convert and
  /// return the fallback.
  /// </summary>
  int Setting(string key, int fallback) { try { return Convert.ToInt32(settings[key]); } catch { return fallback; } }
  /// <summary>
  /// Modal dialog. Each saved number is clamped into its field's range before being assigned,
  /// because NumericUpDown throws when Value falls outside Minimum and Maximum. Initialisers run in
  /// order, so the range is set before Value.
  /// </summary>
  void ShowSettings() {
    Form form = new Form { Text = "Настройки интеграции", Width = 640, Height = 415, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 9F) };
    form.Controls.Add(new Label { Text = "Excel со списком ОКС и областей данных", Left = 16, Top = 16, Width = 580, Height = 22 });
    TextBox workbook = new TextBox { Text = WorkbookPath, Left = 16, Top = 42, Width = 492, Height = 25 };
    Button browse = new Button { Text = "Выбрать…", Left = 518, Top = 40, Width = 90, Height = 28 };
    browse.Click += delegate {
      using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = workbook.Text, CheckFileExists = true, Title = "Список ОКС и областей данных" })
        if (dialog.ShowDialog(form) == DialogResult.OK) workbook.Text = dialog.FileName;
    };
    form.Controls.Add(workbook); form.Controls.Add(browse);
    form.Controls.Add(new Label { Text = "Список читается заново при каждом запуске по ID. Изменения в Excel нужно сохранить.", Left = 16, Top = 75, Width = 592, Height = 31, ForeColor = Color.FromArgb(85, 97, 114) });
    Dictionary<string, NumericUpDown> fields = new Dictionary<string, NumericUpDown>();
    string[] keys = new string[] { "runsPerGroup", "pollSeconds", "timeoutMinutes", "pauseSeconds" };
    string[] labels = new string[] { "Запусков до проверки", "Проверять ожидание, секунд", "Лимит одного запуска, минут", "Пауза между запусками, секунд" };
    int[] minimum = new int[] { 1, 1, 1, 1 }; int[] maximum = new int[] { 100, 60, 1440, 300 }; int[] defaults = new int[] { 5, 5, 60, 3 };
    for (int index = 0; index < keys.Length; index++) {
      form.Controls.Add(new Label { Text = labels[index], Left = 16, Top = 112 + index * 40, Width = 430, Height = 28 });
      NumericUpDown field = new NumericUpDown { Left = 518, Top = 110 + index * 40, Width = 90, Minimum = minimum[index], Maximum = maximum[index], Value = Math.Max(minimum[index], Math.Min(maximum[index], Setting(keys[index], defaults[index]))) };
      fields[keys[index]] = field; form.Controls.Add(field);
    }
    form.Controls.Add(new Label { Text = "Повторять до «Стоп». Ошибка останавливает только свою область.\nНовые настройки применятся к следующему запуску задачи.", Left = 16, Top = 282, Width = 592, Height = 42 });
    Button save = new Button { Text = "Сохранить", Left = 478, Top = 333, Width = 130, Height = 30 };
    form.Controls.Add(save);
    save.Click += delegate {
      // Writes the whole settings dictionary, including any unknown keys loaded earlier. On a
      // failure the dialog stays open, though settings changed before the failing step remain in
      // memory.
      try { foreach (KeyValuePair<string, NumericUpDown> field in fields) settings[field.Key] = (int)field.Value.Value; settings["workbookPath"] = workbook.Text.Trim(); settings["groupCount"] = 0; File.WriteAllText(SettingsPath, Json().Serialize(settings), new UTF8Encoding(false)); RefreshControls(); form.Close(); }
      catch (Exception error) { MessageBox.Show(form, "Не удалось сохранить настройки: " + error.Message, "Настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    };
    form.AcceptButton = save; form.ShowDialog(); form.Dispose();
  }

  /// <summary>
  /// Sends Stop all while the writer still exists, then sets exiting so the pipe thread stops
  /// rebuilding the pipe. Disposing the pipe unblocks that thread, and ExitThread ends the message
  /// loop.
  /// </summary>
  void Exit() {
    if (connected) SendCommand("stopAll", null);
    WriteLog("stopped", "Выход: последующие запуски во всех областях прекращены; текущие серверные задания не отменены.", "", null);
    exiting = true; icon.Visible = false; icon.Dispose(); ackTimer.Dispose();
    lock (gate) { try { if (pipe != null) pipe.Dispose(); } catch { } }
    if (dashboard != null) dashboard.Dispose();
    dispatcher.Dispose();
    ExitThread();
  }

  /// <summary>
  /// Tracks an unacknowledged command: its action for messages, the task it targets for the
  /// journal, and its UTC expiry.
  /// </summary>
  sealed class PendingCommand { public string Action; public string TaskId; public DateTime Deadline; }
}
