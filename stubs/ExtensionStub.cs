// Stand-in for the Chrome extension and for Chrome itself, which this project doesn't hold. It starts
// NativeHost.exe from its own folder with the extension's origin, as Chrome does, and speaks Chrome's
// native messaging framing with it: a 4-byte length in machine byte order, then UTF-8 JSON. It sends
// "hello", prints every message it receives as one JSON line, and answers each command from the tray
// with an "ack" and the "state" messages that the command itself leads to. Each JSON line typed on
// its standard input is sent as it is; the end of its input closes the host's input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class ExtensionStub {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  static readonly object gate = new object();
  static readonly Dictionary<string, Dictionary<string, object>> tasks = new Dictionary<string, Dictionary<string, object>>();
  static Dictionary<string, object> lastOpened;
  static Stream hostInput;

  static int Main() {
    Process host = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeHost.exe"), "chrome-extension://YOUR_EXTENSION_ID/") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    hostInput = host.StandardInput.BaseStream;
    Send(Json.Serialize(new Dictionary<string, object> { { "type", "hello" } }));
    new Thread(delegate() {
      string line;
      while ((line = Console.ReadLine()) != null) if (line.Trim().Length > 0) Send(line);
      lock (gate) hostInput.Close();
    }) { IsBackground = true }.Start();
    // The tray that the host starts inherits the host's output, so the end of the host process, not
    // of its output, ends the stand-in, as it ends Chrome's session.
    new Thread(delegate() {
      Stream hostOutput = host.StandardOutput.BaseStream;
      byte[] head;
      while ((head = Read(hostOutput, 4)) != null) {
        string text = Encoding.UTF8.GetString(Read(hostOutput, BitConverter.ToInt32(head, 0)));
        Console.WriteLine(text);
        Dictionary<string, object> message = Json.Deserialize<Dictionary<string, object>>(text);
        if (Field(message, "type") == "command") Answer(message);
      }
    }) { IsBackground = true }.Start();
    host.WaitForExit();
    return host.ExitCode;
  }

  static void Answer(Dictionary<string, object> command) {
    string action = Field(command, "action");
    List<Dictionary<string, object>> changed = new List<Dictionary<string, object>>();
    Dictionary<string, object> ack = new Dictionary<string, object> { { "type", "ack" }, { "id", Field(command, "id") }, { "ok", true } };
    if (action == "openArea" || action == "openOks") { lastOpened = command; changed.Add(NewTask(command)); }
    else if (action == "startCurrent" && lastOpened != null) changed.Add(NewTask(lastOpened));
    else if (action == "startCurrent") { ack["ok"] = false; ack["error"] = "Нет открытой области: сначала открой область данных."; }
    else if (action == "stopTask" || action == "stopAll") {
      foreach (Dictionary<string, object> task in tasks.Values) {
        if (action == "stopTask" ? Field(task, "taskId") == Field(command, "taskId") : Field(task, "status") == "running") { task["status"] = "stopped"; changed.Add(task); }
      }
    }
    Send(Json.Serialize(ack));
    foreach (Dictionary<string, object> task in changed) {
      Dictionary<string, object> state = new Dictionary<string, object>(task);
      state["type"] = "state";
      Send(Json.Serialize(state));
    }
  }

  static Dictionary<string, object> NewTask(Dictionary<string, object> source) {
    Dictionary<string, object> task = new Dictionary<string, object> { { "taskId", "task-" + (tasks.Count + 1) }, { "status", "running" }, { "group", 1 }, { "run", 1 } };
    foreach (string key in new string[] { "url", "oksId", "title" }.Where(source.ContainsKey)) task[key] = source[key];
    tasks[Field(task, "taskId")] = task;
    return task;
  }

  static string Field(Dictionary<string, object> value, string key) {
    object result;
    return value.TryGetValue(key, out result) && result != null ? Convert.ToString(result) : "";
  }

  static void Send(string json) {
    byte[] payload = Encoding.UTF8.GetBytes(json);
    lock (gate) {
      try { hostInput.Write(BitConverter.GetBytes(payload.Length), 0, 4); hostInput.Write(payload, 0, payload.Length); hostInput.Flush(); }
      catch (Exception error) { Console.Error.WriteLine("NativeHost.exe не принимает сообщения: " + error.Message); }
    }
  }

  static byte[] Read(Stream stream, int count) {
    byte[] buffer = new byte[count];
    int offset = 0;
    while (offset < count) {
      int read = stream.Read(buffer, offset, count - offset);
      if (read == 0) return null;
      offset += read;
    }
    return buffer;
  }
}
