using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Security.Principal;

public static class NativeHost {
  private const string Origin = "chrome-extension://YOUR_EXTENSION_ID/";
  private const int MaxMessageLength = 1024 * 1024;
  /// <summary>
  /// The user's SID is part of the name, so each Windows account reaches only its own helper. Where
  /// the platform is not Windows, the user name stands in for the SID.
  /// </summary>
  public static string PipeName { get { return "EldadexIntegrationHelper_" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value.Replace('-', '_') : Environment.UserName); } }
  private static byte[] ReadExact(Stream stream, int count) {
    var buffer = new byte[count]; int offset = 0;
    // Returns null only when the stream ends before the first byte.
    while (offset < count) { int read = stream.Read(buffer, offset, count - offset); if (read == 0) { if (offset == 0) return null; throw new EndOfStreamException(); } offset += read; }
    return buffer;
  }
  private static string Compact(string json) {
    var serializer = new JavaScriptSerializer { MaxJsonLength = MaxMessageLength, RecursionLimit = 32 };
    object value = serializer.DeserializeObject(json);
    // Only a top-level JSON object is relayed; arrays and scalars are rejected.
    if (!(value is System.Collections.Generic.Dictionary<string, object>)) throw new InvalidDataException("JSON object expected");
    return serializer.Serialize(value);
  }
  public static int Main(string[] args) {
    // The origin argument must match exactly, otherwise exit code 2 and no pipe is opened.
    if (args.Length == 0 || args[0] != Origin) return 2;
    try {
      using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous)) {
        // A missing helper shows up as a connect timeout; it is started once and given a longer
        // wait before giving up.
        try { pipe.Connect(300); } catch (TimeoutException) {
          var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrationHelper.exe");
          Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
          pipe.Connect(10000);
        }
        // On Windows the pipe must be owned by this user, as the helper's own pipe is; one that
        // another account made under the same name is refused.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !WindowsIdentity.GetCurrent().Owner.Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)))) throw new UnauthorizedAccessException("Pipe not owned by the current user");
        var input = Console.OpenStandardInput(); var output = Console.OpenStandardOutput();
        var reader = new StreamReader(pipe, new UTF8Encoding(false, true));
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        ManualResetEvent done = new ManualResetEvent(false); int failed = 0, ending = 0;
        // Whichever thread ends first marks the end and disposes the pipe, which unblocks the other
        // thread's read, then releases Main. Calling it twice is harmless. An error the other thread
        // meets after the end is marked comes from that dispose and is no failure.
        Action shutdown = delegate { Interlocked.Exchange(ref ending, 1); try { pipe.Dispose(); } catch {} done.Set(); };
        // Each stdin frame is a 4-byte length in machine byte order, then that many bytes of UTF-8
        // JSON. A clean end before any header byte stops the loop; a short header or payload is a
        // failure. Lengths outside 1..MaxMessageLength are rejected before any allocation.
        var stdin = new Thread(delegate() { try { while (true) { var head = ReadExact(input, 4); if (head == null) { break; } int len = BitConverter.ToInt32(head, 0); if (len <= 0 || len > MaxMessageLength) throw new InvalidDataException("Invalid frame length"); var payload = ReadExact(input, len); if (payload == null) throw new EndOfStreamException(); writer.WriteLine(Compact(new UTF8Encoding(false, true).GetString(payload))); } } catch { if (Volatile.Read(ref ending) == 0) Interlocked.Exchange(ref failed, 1); } finally { shutdown(); } }) { IsBackground = true };
        // Helper lines end at LF, CR is dropped, and each line is re-serialized and sent as one
        // length-prefixed frame. A line over MaxMessageLength chars or an encoded frame over
        // MaxMessageLength bytes fails the session.
        var agent = new Thread(delegate() { try { while (true) { var line = new StringBuilder(); int character; while ((character = reader.Read()) != -1 && character != '\n') { if (line.Length >= MaxMessageLength) throw new InvalidDataException(); if (character != '\r') line.Append((char)character); } if (character == -1) break; var frame = Encoding.UTF8.GetBytes(Compact(line.ToString())); if (frame.Length > MaxMessageLength) throw new InvalidDataException(); output.Write(BitConverter.GetBytes(frame.Length), 0, 4); output.Write(frame, 0, frame.Length); output.Flush(); } } catch { if (Volatile.Read(ref ending) == 0) Interlocked.Exchange(ref failed, 1); } finally { shutdown(); } }) { IsBackground = true };
        stdin.Start(); agent.Start(); done.WaitOne();
        // 0 after a clean end of either side, 1 if either pump hit an error.
        return failed;
      }
    } catch { return 1; }
  }
}
