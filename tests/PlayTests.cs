using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class PlayTests {
 [Fact]
 public void PlayInstallsPreparesAndStartsTheClientThenUpdatesOnlyChangedFiles() {
  var account = new Account(); Assert.Equal("1", account.Register()["ok"]);
  // The launcher keeps its data under .local/share inside the given home, so all later paths are
  // built from data.
  var home = Support.Temp(); var data = Path.Combine(home, ".local", "share", "SYRAVEX"); string credentials = "&account=" + account.Name + "&password=" + account.Password;
  GraphicsOptions.Save(Path.Combine(data, "graphics-settings.json"), true); MinimapOptions.Save(Path.Combine(data, "minimap-settings.json"), true);
  string release;
  using (var launcher = new Launcher(home, "--play")) {
   Assert.Equal("graphics.lua: return {enabled=true}", launcher.Line("graphics.lua:"));
   // The minimap line names the catalog by a 64-hex hash, which is also the folder under
   // minimap-hd where the prepared pack must already be when the client starts.
   var catalog = Regex.Match(launcher.Line("minimap.lua:"), "^minimap.lua: return \\{enabled=true,catalog='([0-9a-f]{64})',directories=\\{\"").Groups[1].Value;
   Assert.True(File.Exists(Path.Combine(data, "minimap-hd", catalog, "ready.bin")) && File.Exists(Path.Combine(data, "minimap-hd", catalog, "0.bin")));
   launcher.Send("action=login" + credentials); Assert.StartsWith("bridge: ok=1&", launcher.Line("bridge:"));
   launcher.Send("action=pix_create&package=ryo-550&character=" + account.Character);
   // The order id has 36 hex-and-dash characters; pix_poll must echo that same id back.
   var order = Regex.Match(launcher.Line("bridge:"), "^bridge: ok=1&order=([0-9a-f-]{36})&").Groups[1].Value; Assert.NotEqual("", order);
   launcher.Send("action=pix_poll&order=" + order); Assert.StartsWith("bridge: ok=1&order=" + order, launcher.Line("bridge:"));
   launcher.Send("action=create_character&vocation=1&character=Segundo" + account.Character + credentials); Assert.StartsWith("bridge: ok=1&", launcher.Line("bridge:"));
   launcher.Send("action=logout"); Assert.Equal("bridge: ok=1", launcher.Line("bridge:"));
   // Refused without a session: the bridge writes bridge-error.txt into the release.
   launcher.Send("action=pix_poll&order=" + order); Assert.StartsWith("bridge: ok=0&", launcher.Line("bridge:"));
   launcher.Send("tunnel login ola mundo"); Assert.Equal("tunnel login: ola mundo", launcher.Line("tunnel login:"));
   // Closing standard input ends the client. session.lua is removed only after the exit, so the
   // test waits for it rather than checking at once.
   launcher.Process.StandardInput.Close(); launcher.Line("cliente encerrado");
   release = Directory.GetDirectories(Path.Combine(data, "releases")).Single();
   Launcher.WaitFor(() => !File.Exists(Path.Combine(release, "data", "syravex_runtime", "session.lua")), "session.lua is removed");
   Assert.True(File.Exists(Path.Combine(release, "SYRAVEX.exe")));
  }
  // The bridge's log does not make the next play reinstall the same release.
  using (var launcher = new Launcher(home, "--play")) { launcher.Process.StandardInput.Close(); launcher.Line("cliente encerrado"); }
  // There is still exactly one release, so the bridge-error.txt written into it did not count as a
  // change to the install.
  Assert.Equal(new[] { release }, Directory.GetDirectories(Path.Combine(data, "releases")));
  // The stand-in restarts with one client file changed: the next play fetches only that file.
  var changed = Support.Temp();
  foreach (var file in Directory.GetFiles(Path.Combine(Support.Repo, "stubs", ".run", "client"))) File.Copy(file, Path.Combine(changed, Path.GetFileName(file)));
  File.AppendAllText(Path.Combine(changed, "SYRAVEX.exe.config"), "<!-- nova versao -->\n");
  try {
   Support.StartStandIn("--client \"" + changed + "\"");
   using (var launcher = new Launcher(home, "--play")) { launcher.Process.StandardInput.Close(); launcher.Line("cliente encerrado"); }
   // The new release is the one directory that is not the first; Single fails if none or more than
   // one appeared.
   var next = Directory.GetDirectories(Path.Combine(data, "releases")).Single(d => d != release);
   Assert.Equal(File.ReadAllText(Path.Combine(changed, "SYRAVEX.exe.config")), File.ReadAllText(Path.Combine(next, "SYRAVEX.exe.config")));
   // The changed-files update must leave no error file behind.
   Assert.False(File.Exists(Path.Combine(data, "launcher-incremental-error.txt")));
  } finally { Support.StartStandIn(""); }
 }
}
