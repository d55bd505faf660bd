using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

/// <summary>
/// The launcher run the way users run it: its executable under Mono (or a bundled executable), with
/// the Windows-call stand-in, in a HOME of its own. Its standard input and output are the stand-in
/// client's, which it starts.
/// </summary>
sealed class Launcher : IDisposable {
 public readonly Process Process;
 public readonly string Data;
 readonly BlockingCollection<string> lines = new BlockingCollection<string>();
 readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
 public Launcher(string home, string arguments, string bundle = null) {
  Data = Path.Combine(home, ".local", "share", "SYRAVEX");
  var start = new ProcessStartInfo(bundle ?? "mono", bundle != null ? arguments : "\"" + typeof(Core).Assembly.Location + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
  var lib = Path.Combine(Support.Repo, "stubs", ".run", "lib");
  start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables.Remove("XDG_DATA_HOME");
  start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(lib, "libsyravex-win32.so"); start.EnvironmentVariables["LD_LIBRARY_PATH"] = lib;
  Process = Process.Start(start);
  Process.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
  Process.ErrorDataReceived += (s, e) => { if (e.Data != null) errors.Enqueue(e.Data); };
  Process.BeginOutputReadLine(); Process.BeginErrorReadLine();
 }
 public void Send(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }
 /// <summary>The next output line that starts with prefix. A failed start shows a message box and
 /// writes launcher-error.txt, which the failure then shows.</summary>
 public string Line(string prefix) {
  string line;
  for (var waited = 0; waited < 180; ) {
   if (!lines.TryTake(out line, TimeSpan.FromSeconds(1))) { if (Process.HasExited) break; waited++; }
   else if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
  }
  string now; try { Core.FetchManifestWithStatus(null); now = "The stand-in's manifest is fetched now."; } catch (Exception e) { now = e.ToString(); }
  throw new TimeoutException("No line " + prefix + ". " + Log("launcher-error.txt") + "\n" + Log("launcher-update-error.txt") + "\n" + String.Join("\n", errors) + "\n" + now);
 }
 string Log(string name) { var file = Path.Combine(Data, name); return File.Exists(file) ? File.ReadAllText(file) : ""; }
 public static void WaitFor(Func<bool> done, string what) { for (var i = 0; i < 600 && !done(); i++) System.Threading.Thread.Sleep(100); if (!done()) throw new TimeoutException(what); }
 public void Dispose() { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(); }
}
