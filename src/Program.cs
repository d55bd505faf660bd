/*
 * Runs the launcher as a single instance per session and lets it replace its own executable with
 * the build named in an accepted manifest. CleanOld removes the .old copy a previous update left
 * behind. SelfUpdate.Run downloads, hash-checks and swaps in the new file, then starts it with
 * update arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
/// <summary>
/// A second copy shows a message and exits. The exception is a copy started with --updated, which
/// waits up to 20 seconds for the updating instance to release the mutex. An abandoned mutex counts
/// as owned.
/// </summary>
internal static class Program { [STAThread] static void Main(string[] args){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;SelfUpdate.CleanOld();bool owns;using(Mutex m=new Mutex(true,"Local\\SYRAVEXLauncher",out owns)){if(!owns&&args.Contains("--updated"))try{owns=m.WaitOne(20000);}catch(AbandonedMutexException){owns=true;}if(!owns){MessageBox.Show("O launcher SYRAVEX ja esta aberto.");return;}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());}}}
internal static class SelfUpdate {
 static string Exe { get { return Process.GetCurrentProcess().MainModule.FileName; } }
 public static void CleanOld() { try { string old=Exe+".old"; if(File.Exists(old)) File.Delete(old); } catch { } }
 /// <summary>
 /// Returns true only after the new executable is in place and started. Any failure deletes the
 /// temp, writes the error to launcher-update-error.txt under Core.Home and returns false.
 /// </summary>
 public static bool Run(Action<string> status) {
  string exe = Exe, temp = exe + ".new";
  try {
   var envelope = Core.FetchManifestWithStatus(status);
   var manifest = ManifestTrust.Accept(envelope, true);
   object launcherValue;
   if (!manifest.TryGetValue("launcher", out launcherValue) || !(launcherValue is Dictionary<string, object>)) return false;
   var launcher = (Dictionary<string, object>)launcherValue;
   ManifestTrust.CheckLauncher(launcher);
   string expected = Core.Text(launcher, "sha256"); long size = Core.Number(launcher, "size");
   // A hash equal to the running file means there is nothing to update.
   if (!Regex.IsMatch(expected, "^[0-9a-f]{64}$") || size < 1 || size > 64L*1024*1024 || Core.HashFile(exe) == expected) return false;
   status("Atualizando o launcher para a versao " + Core.Text(launcher, "version") + "...");
   // The download overwrites a copy of this executable, so the new file keeps its mode (under Mono,
   // the exec bit that Process.Start needs).
   File.Copy(exe, temp, true); Core.Download(Core.Remote(Core.Text(launcher, "url")), temp, size, null);
   if (Core.HashFile(temp) != expected) throw new InvalidDataException("Launcher baixado nao confere.");
   // Never move the currently-running executable away before the replacement is usable.
   string old = exe + ".old"; if (File.Exists(old)) File.Delete(old);
   File.Move(exe, old);
   // If the new file cannot take the name, the old one is moved back before rethrowing.
   try { File.Move(temp, exe); } catch { File.Move(old, exe); throw; }
   Process.Start(new ProcessStartInfo(exe, QuickPlay.UpdateArguments()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
   return true;
  } catch (Exception ex) { try { if (File.Exists(temp)) File.Delete(temp); File.WriteAllText(Path.Combine(Core.Home,"launcher-update-error.txt"),DateTime.UtcNow.ToString("u")+"\r\n"+ex.GetType().Name+": "+ex.Message); } catch { } return false; }
 }
}
