using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tray as Program.Main runs it, on the shared STA thread with a message loop, its data folder in a
/// temporary XDG_DATA_HOME, and a pipe client in the extension's place.
/// </summary>
sealed class Tray : IDisposable {
  public readonly string Home;
  public readonly string Data;
  public TrayContext Context;
  public string Greeting;
  /// <summary>
  /// Mono's WinForms ends only the first thread's message loop, so every tray runs on this one thread.
  /// </summary>
  static readonly BlockingCollection<Action> uiThread = StartUiThread();
  readonly ManualResetEvent ended = new ManualResetEvent(false);
  NamedPipeClientStream client;
  StreamReader reader;
  StreamWriter writer;

  public Tray(string home = null, string settings = null) {
    Home = home ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Data = Path.Combine(Home, "EldadexIntegrationHelper");
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    Directory.CreateDirectory(Data);
    if (settings != null) File.WriteAllText(Path.Combine(Data, "settings.json"), settings.Replace('\'', '"'));
    ManualResetEvent made = new ManualResetEvent(false);
    uiThread.Add(delegate() { Context = new TrayContext(); made.Set(); Application.Run(Context); ended.Set(); });
    made.WaitOne();
    Connect();
  }

  static BlockingCollection<Action> StartUiThread() {
    BlockingCollection<Action> queue = new BlockingCollection<Action>();
    Thread thread = new Thread(delegate() { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    return queue;
  }

  public void Connect() {
    client = new NamedPipeClientStream(".", NativeHost.PipeName, PipeDirection.InOut);
    client.Connect(10000);
    reader = new StreamReader(client);
    writer = new StreamWriter(client) { AutoFlush = true };
    Greeting = reader.ReadLine();
    Until(() => Get<ToolStripMenuItem>("start").Enabled);
  }

  public void Disconnect() { client.Dispose(); }

  /// <summary>Sends one message; single quotes stand for double ones.</summary>
  public void Send(string json) { writer.WriteLine(json.Replace('\'', '"')); }

  public Dictionary<string, object> Read() {
    Task<string> line = reader.ReadLineAsync();
    Assert.True(line.Wait(20000), "no command from the tray");
    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line.Result);
  }

  public T Get<T>(string field) { return (T)typeof(TrayContext).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Context); }
  public void Call(string method, params object[] arguments) { typeof(TrayContext).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Context, arguments); }

  public T Ui<T>(Func<T> action) { return (T)Get<Form>("dispatcher").Invoke(action); }
  public void Ui(Action action) { Get<Form>("dispatcher").Invoke(action); }
  /// <summary>Posts without waiting, for actions that open a modal window.</summary>
  public void Post(Action action) { Get<Form>("dispatcher").BeginInvoke(action); }

  public void Until(Func<bool> condition, int seconds = 10) {
    DateTime end = DateTime.UtcNow.AddSeconds(seconds);
    while (!Ui(condition)) { Assert.True(DateTime.UtcNow < end, "condition not met in time"); Thread.Sleep(50); }
  }

  /// <summary>Clicks the tray menu's item with this text.</summary>
  public void Click(string text) { Ui(() => Get<NotifyIcon>("icon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick()); }

  /// <summary>Waits for an open window with this caption and hands it over on the UI thread.</summary>
  public void Window(string caption, Action<Form> action) {
    Form form = null;
    Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Text == caption && open.Visible)) != null);
    Ui(() => action(form));
  }

  public string[] Column(string name) { return Ui(() => Get<DataGridView>("grid").Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[name].Value)).ToArray()); }

  public List<Dictionary<string, object>> Journal() {
    string path = Path.Combine(Data, "journal.jsonl");
    return File.Exists(path) ? File.ReadAllLines(path).Select(line => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line)).ToList() : new List<Dictionary<string, object>>();
  }

  public void Dispose() {
    if (!ended.WaitOne(0)) Ui(() => Call("Exit"));
    Assert.True(ended.WaitOne(10000), "the tray did not end");
    client.Dispose();
  }
}
