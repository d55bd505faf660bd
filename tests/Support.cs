using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Tests share Core.Home (through XDG_DATA_HOME) and the stand-in server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Support {
 public static readonly string Repo = FindRepo();
 static string FindRepo() { var d = AppDomain.CurrentDomain.BaseDirectory; while (!File.Exists(Path.Combine(d, "stubs", "manifest-key.pem"))) d = Path.GetDirectoryName(d.TrimEnd('/')); return d; }
 /// <summary>Points Core.Home at a new empty folder and returns it.</summary>
 public static string NewHome() { var dir = Temp(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir); return Path.Combine(dir, "SYRAVEX"); }
 public static string Temp() { var dir = Path.Combine(Path.GetTempPath(), "syravex-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
 /// <summary>Signs the manifest JSON with the stand-in's private key, as the download site does.</summary>
 public static string Envelope(string json) {
  var payload = Path.GetTempFileName(); var signature = payload + ".sig"; File.WriteAllBytes(payload, Encoding.UTF8.GetBytes(json));
  Run("openssl", "dgst -sha256 -sign \"" + Path.Combine(Repo, "stubs", "manifest-key.pem") + "\" -out \"" + signature + "\" \"" + payload + "\"");
  return Core.Json.Serialize(new { payload = Convert.ToBase64String(File.ReadAllBytes(payload)), signature = Convert.ToBase64String(File.ReadAllBytes(signature)) });
 }
 public static string Manifest(long sequence, long expires) { return Core.Json.Serialize(new { sequence, expires, version = "1.0.0" }); }
 public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
 /// <summary>Restarts the stand-in servers with these options (none: the default client, no launcher offer).</summary>
 public static void StartStandIn(string options) { Run(Path.Combine(Repo, "stubs", "start"), options); }
 public static string Run(string file, string arguments) {
  using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Repo })) {
   var output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
   if (p.ExitCode != 0) throw new Exception(file + " " + arguments + " failed: " + output);
   return output;
  }
 }
}

/// <summary>An account registered on the stand-in the way the registration dialog does it.</summary>
sealed class Account {
 static readonly Random Random = new Random();
 public readonly string Name = Letters("t", 10), Character = Letters("Ninja", 8), Password = "SenhaForte1234";
 static string Letters(string prefix, int n) { lock (Random) return prefix + new string(Enumerable.Range(0, n).Select(_ => (char)('a' + Random.Next(26))).ToArray()); }
 public Dictionary<string, string> Form(string email = "jogador@syravex.example") { return new Dictionary<string, string> { { "action", "register" }, { "account", Name }, { "email", email }, { "password", Password }, { "character", Character }, { "vocation", "0" } }; }
 public Dictionary<string, string> Register() { using (var bridge = new Bridge(Support.Temp())) return bridge.RegisterFromLauncher(Form()); }
}
