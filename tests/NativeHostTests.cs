/*
 * Runs NativeHost.exe as a separate process, as the browser would, with an origin argument and an
 * XDG_DATA_HOME that sends the tray's data to a fresh temporary folder. It exchanges frames made
 * of a 4-byte length and UTF-8 JSON over the process's standard streams. The checks are the
 * greeting, a log message reaching the journal of the tray that the host starts, and the exit
 * codes for a closed input, a malformed message and a wrong or missing origin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

public class NativeHostTests {
  const string Origin = "chrome-extension://YOUR_EXTENSION_ID/";

  /// <summary>
  /// The variable is set on the child's environment only, so the tray that the host launches writes
  /// its journal under this home.
  /// </summary>
  static Process Host(string arguments, string home) {
    ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NativeHost.exe"), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
    start.EnvironmentVariables["XDG_DATA_HOME"] = home;
    return Process.Start(start);
  }

  static void Frame(Process host, byte[] payload) {
    Stream input = host.StandardInput.BaseStream;
    // BitConverter writes the length in machine byte order, which is the framing the host reads.
    input.Write(BitConverter.GetBytes(payload.Length), 0, 4);
    input.Write(payload, 0, payload.Length);
    input.Flush();
  }

  static string ReadFrame(Process host) {
    BinaryReader output = new BinaryReader(host.StandardOutput.BaseStream);
    // ReadInt32 reads the 4-byte length, then exactly that many payload bytes are decoded as
    // UTF-8.
    return Encoding.UTF8.GetString(output.ReadBytes(output.ReadInt32()));
  }

  static int Exit(Process host) {
    // The 20-second limit turns a host that never ends into a failed assertion instead of a hung
    // test run.
    Assert.True(host.WaitForExit(20000), "NativeHost.exe did not end");
    return host.ExitCode;
  }

  [Fact]
  public void Job15_RelaysFramesBetweenChromeAndTheTrayItStarts() {
    // The journal lives in the EldadexIntegrationHelper folder under the temporary XDG_DATA_HOME.
    string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), journal = Path.Combine(home, "EldadexIntegrationHelper", "journal.jsonl");
    try {
      Process host = Host(Origin, home);
      // The first frame is the exact ready greeting with version 1.0, before anything has been
      // sent.
      Assert.Equal("{\"type\":\"ready\",\"version\":\"1.0\"}", ReadFrame(host));
      Frame(host, Encoding.UTF8.GetBytes("{ \"type\": \"log\", \"level\": \"info\", \"message\": \"через хост\" }"));
      // The tray process writes the journal on its own schedule, so this polls up to 200 × 100 ms
      // = 20 s.
      for (int wait = 0; wait < 200 && !(File.Exists(journal) && File.ReadAllText(journal).Contains("через хост")); wait++) Thread.Sleep(100);
      // The journal stores the message re-serialised without the spaces that were in the frame.
      Assert.Contains("\"message\":\"через хост\"", File.ReadAllText(journal));
      // Closing the host's input ends the session normally, and the host exits with code 0.
      host.StandardInput.Close();
      Assert.Equal(0, Exit(host));
      // The tray listens again half a second after a session ends.
      Thread.Sleep(1500);
      // This second host uses the same home, so it talks to the tray that is still running.
      Process bad = Host(Origin, home);
      Assert.Contains("ready", ReadFrame(bad));
      // "[1]" is valid JSON but not an object, and the host exits with code 1.
      Frame(bad, Encoding.UTF8.GetBytes("[1]"));
      Assert.Equal(1, Exit(bad));
      // A foreign origin and an empty argument both give exit code 2, and no greeting is read
      // first.
      Assert.Equal(2, Exit(Host("chrome-extension://another/", home)));
      Assert.Equal(2, Exit(Host("", home)));
    } finally {
      // The tray started by the host outlives it, so it is killed by matching its full path with
      // pkill -f.
      Process.Start("pkill", "-f " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegrationHelper.exe")).WaitForExit();
    }
  }
}
