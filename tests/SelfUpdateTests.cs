using System.Diagnostics;
using System.IO;
using Xunit;

public class SelfUpdateTests {
 static void Bundle(string exe, string output) {
  Directory.CreateDirectory(Path.GetDirectoryName(output));
  // Packs the assembly, together with the given Mono machine and runtime config files, into one
  // executable at the output path.
  Support.Run("mkbundle", "--simple -o \"" + output + "\" \"" + exe + "\" --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config");
 }

 [Fact]
 public void BundledLauncherReplacesItselfWithNewerOfferOnly() {
  // This build and one of version 0.15.8, each bundled into one executable, as the README says.
  var work = Support.Temp(); var source = Path.Combine(work, "src"); Directory.CreateDirectory(source);
  foreach (var file in Directory.GetFiles(Path.Combine(Support.Repo, "src"))) File.Copy(file, Path.Combine(source, Path.GetFileName(file)));
  Support.Run("dotnet", "build \"" + source + "\" -c Release -p:Version=0.15.8 -nologo -o \"" + Path.Combine(work, "v158") + "\"");
  string launcher = Path.Combine(work, "launcher", "SYRAVEX.Launcher"), offer = Path.Combine(work, "update.bin");
  Bundle(typeof(Core).Assembly.Location, launcher); Bundle(Path.Combine(work, "v158", "SYRAVEX.Launcher.exe"), offer);
  // The hash taken before any update is the baseline that proves the refused offer changed
  // nothing.
  var original = Core.HashFile(launcher);
  try {
   Support.StartStandIn("--launcher \"" + offer + "\" --launcher-version 0.15.6");
   using (var run = new Launcher(Support.Temp(), "", launcher)) {
    var error = Path.Combine(run.Data, "launcher-update-error.txt");
    Launcher.WaitFor(() => File.Exists(error), "the downgrade is refused");
    Assert.Contains("Downgrade do launcher recusado.", File.ReadAllText(error));
   }
   // With no .old copy present, no file was moved before the refusal.
   Assert.Equal(original, Core.HashFile(launcher)); Assert.False(File.Exists(launcher + ".old"));
   Support.StartStandIn("--launcher \"" + offer + "\" --launcher-version 0.15.8");
   using (var run = new Launcher(Support.Temp(), "", launcher)) {
    Launcher.WaitFor(() => run.Process.HasExited, "the old launcher hands over and exits");
    Launcher.WaitFor(() => !File.Exists(launcher + ".old"), "the new launcher removes the .old copy");
    Assert.Equal(Core.HashFile(offer), Core.HashFile(launcher));
    // The relaunched copy is found by its exact command line and killed, so it does not outlive
    // the test.
    var updated = Support.Run("pgrep", "-f -- \"^" + launcher + " --updated$\"").Trim();
    Process.GetProcessById(int.Parse(updated)).Kill();
   }
  } finally { Support.StartStandIn(""); }
 }
}
