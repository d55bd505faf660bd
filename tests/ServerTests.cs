using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// These run against the stand-in servers that stubs/start put on this machine.
public class ServerTests {
 [Fact]
 public void RegisterFromLauncherCreatesAccountOnce() {
  var account = new Account();
  var first = account.Register();
  Assert.Equal("1", first["ok"]); Assert.Contains(account.Name, first["message"]);
  // Registration does not repeat: a second call with the same name returns ok=0 and the
  // existing-account message.
  var again = account.Register();
  Assert.Equal("0", again["ok"]); Assert.Equal("Esta conta ja existe. Escolha outro nome.", again["message"]);
 }

 /// <summary>Starts the stand-in client in root; Ask sends it one line and reads its reply.</summary>
 static Process Client(string root) {
  // Redirecting the client's streams requires UseShellExecute to be false.
  return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Support.Repo, "stubs", ".run", "client", "SYRAVEX.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = root });
 }
 /// <summary>
 /// Blocks until the client writes a line, so every request sent through Ask must produce exactly
 /// one reply.
 /// </summary>
 static string Ask(Process client, string line) { client.StandardInput.WriteLine(line); return client.StandardOutput.ReadLine(); }

 [Fact]
 public void BridgeServesClientRequestsWithSessionToken() {
  var account = new Account(); Assert.Equal("1", account.Register()["ok"]);
  var root = Support.Temp(); string credentials = "&account=" + account.Name + "&password=" + account.Password;
  using (var bridge = new Bridge(root)) {
   bridge.Start();
   // The client's first two output lines are read and discarded, so Ask sees only replies to
   // requests.
   var client = Client(root); client.StandardOutput.ReadLine(); client.StandardOutput.ReadLine();
   // Reply fields are URL-encoded, so spaces arrive as %20.
   Assert.Equal("bridge: ok=0&message=Conta%20ou%20senha%20incorreta.", Ask(client, "action=login&account=" + account.Name + "&password=errada123456"));
   Assert.StartsWith("bridge: ok=1&", Ask(client, "action=login" + credentials));
   // The reply must end with qr_path, and the QR image is written as pix-<order>.png in the
   // runtime folder.
   var order = Regex.Match(Ask(client, "action=pix_create&package=ryo-100&character=" + account.Character + "&nonce=1&email=a%40b.c&cpf=1"), "^bridge: ok=1&order=([0-9a-f-]{36})&status=pending&credited=false&.*&qr_path=(.+)$");
   Assert.True(order.Success);
   Assert.True(File.Exists(Path.Combine(root, "data", "syravex_runtime", "pix-" + order.Groups[1].Value + ".png")));
   Assert.StartsWith("bridge: ok=1&order=" + order.Groups[1].Value + "&status=pending&credited=false&", Ask(client, "action=pix_poll&order=" + order.Groups[1].Value));
   Assert.StartsWith("bridge: ok=1&message=Personagem", Ask(client, "action=create_character&vocation=2&character=Outro" + account.Character + credentials));
   Assert.Equal("bridge: ok=1", Ask(client, "action=logout"));
   // After logout the Pix calls have no session, and register is only for the launcher.
   Assert.StartsWith("bridge: ok=0&message=Solicitacao%20recusada", Ask(client, "action=pix_poll&order=" + order.Groups[1].Value));
   Assert.Equal("bridge: ok=0&message=Crie%20sua%20conta%20no%20launcher%20com%20o%20cliente%20fechado.", Ask(client, "action=register&vocation=0&character=Terceiro" + credentials));
   client.StandardInput.Close(); client.WaitForExit();
   // A client with another token is refused.
   var session = Path.Combine(root, "data", "syravex_runtime", "session.lua");
   // Replaces the first four hex digits of the stored token, so the next client presents a token
   // the bridge did not issue.
   File.WriteAllText(session, Regex.Replace(File.ReadAllText(session), "token='[0-9a-f]{4}", "token='0000"));
   client = Client(root); client.StandardOutput.ReadLine(); client.StandardOutput.ReadLine();
   Assert.StartsWith("bridge: ok=0&message=Solicitacao%20recusada", Ask(client, "action=logout"));
   client.StandardInput.Close(); client.WaitForExit();
  }
  // Disposing the bridge removes session.lua.
  Assert.False(File.Exists(Path.Combine(root, "data", "syravex_runtime", "session.lua")));
 }

 [Fact]
 public void LoginTunnelCarriesBytesToTheGameServerAndBack() {
  var root = Support.Temp();
  using (var bridge = new Bridge(root)) {
   bridge.Start();
   var client = Client(root); client.StandardOutput.ReadLine(); client.StandardOutput.ReadLine();
   Assert.Equal("tunnel login: pacote de login", Ask(client, "tunnel login pacote de login"));
   client.StandardInput.Close(); client.WaitForExit();
  }
 }

 [Fact]
 public async Task NewsComesFromTheSiteAndIsCached() {
  var home = Support.NewHome();
  // NewsAndSettings is not involved here; the fresh home from Support.NewHome means the cached
  // file compared below can only have come from this fetch.
  var result = await NewsFeed.FetchAsync();
  Assert.Equal("Novidades atualizadas.", result.Message);
  Assert.Equal("evento-festival-das-folhas", result.Items[0].Id);
  Assert.Equal(File.ReadAllText(Path.Combine(Support.Repo, "stubs", "news.json")), File.ReadAllText(Path.Combine(home, "launcher-news.json")));
 }

 /// <summary>The stand-in's manifest, and a client folder with its minimap catalog fetched from the
 /// file store, as the changed-files path fetches it.</summary>
 static Dictionary<string, object> StandIn(out string root) {
  Support.NewHome(); var manifest = Core.VerifyManifest(Core.FetchManifestWithStatus(null), true); root = Support.Temp();
  // Single fails if the catalog path is missing from the files list or appears in it twice.
  var entry = ((IEnumerable)manifest["files"]).Cast<Dictionary<string, object>>().Single(f => Core.Text(f, "path") == "modules/game_minimap/hd-index.json");
  var catalog = Core.SafePath(root, "modules/game_minimap/hd-index.json"); Directory.CreateDirectory(Path.GetDirectoryName(catalog));
  // Files in the store are addressed by content: the store URL plus the entry's sha256, downloaded
  // with the entry's size as the expected length.
  Core.Download(Core.Remote(Core.Text(manifest, "file_store") + Core.Text(entry, "sha256")), catalog, Core.Number(entry, "size"), null);
  return manifest;
 }

 [Fact]
 public void MinimapPackInfoRefusesPackThatDoesNotMatchItsCatalog() {
  string root; var manifest = StandIn(out root); var pack = (Dictionary<string, object>)((Dictionary<string, object>)manifest["optional_assets"])["minimap_hd"];
  // Each change breaks one field of the pack description and is restored after its check, so every
  // throw comes from that single field.
  var changes = new Dictionary<string, object> { { "entries", 1 }, { "png_bytes", Core.Number(pack, "png_bytes") + 1 }, { "prepared_bytes", Core.Number(pack, "prepared_bytes") - 1 }, { "url", "https://syravex.example/ghost-downloads/outro/map.zip" }, { "catalog_sha256", new string('0', 64) }, { "format", 2 } };
  foreach (var change in changes) {
   var saved = pack[change.Key]; pack[change.Key] = change.Value;
   Assert.Throws<InvalidDataException>(() => MinimapPackInfo.Read(manifest, root));
   pack[change.Key] = saved;
  }
  // One extra space in the catalog is enough for Read to refuse, so the catalog's content is
  // checked, not just whether it exists.
  File.AppendAllText(Path.Combine(root, "modules", "game_minimap", "hd-index.json"), " ");
  Assert.Throws<InvalidDataException>(() => MinimapPackInfo.Read(manifest, root));
 }

 [Fact]
 public void MinimapDownloadResumesPartialFile() {
  string root; var info = MinimapPackInfo.Read(StandIn(out root), root);
  var dir = Support.Temp(); string whole = Path.Combine(dir, "whole.zip"), part = Path.Combine(dir, "part.zip");
  MinimapPack.Download(info, whole, null);
  var bytes = File.ReadAllBytes(whole); var half = bytes.Length / 2;
  File.WriteAllBytes(part, bytes.Take(half).ToArray());
  int first = -1; MinimapPack.Download(info, part, (text, value) => { if (first < 0) first = value; });
  // The first progress report counts the bytes already on disk: with a 1000-byte archive, half is
  // 500 and the report is 5 + 500*65/1000 = 5 + 32 = 37. The long multiplication keeps large sizes
  // from overflowing.
  Assert.Equal(5 + (int)(half * 65L / bytes.Length), first);
  Assert.Equal(info.ArchiveHash, Core.HashFile(part));
  // Wrong bytes before the resume point fail the hash, and the file is removed for a fresh start.
  bytes[0] ^= 1; File.WriteAllBytes(part, bytes.Take(half).ToArray());
  Assert.Throws<InvalidDataException>(() => MinimapPack.Download(info, part, null));
  Assert.False(File.Exists(part));
 }

 [Fact]
 public void MinimapDownloadBacksOffOnNetworkFailuresButNotOnRefusals() {
  var hash = new string('a', 64); var uri = new Uri("https://syravex.example/ghost-downloads/atlas-hd/packs/" + hash + "/map.zip"); var file = Path.Combine(Support.Temp(), "map.zip");
  var delays = new List<int>(); var proxies = new List<bool>();
  // Nothing listens on the discard port, so every attempt fails to connect.
  var error = Assert.Throws<IOException>(() => ResumableMinimapDownload.Download(uri, hash, 1000, file, null, (u, proxy) => { proxies.Add(proxy); return (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9/map.zip"); }, delays.Add, 1000, 5000));
  Assert.IsType<MinimapTransferInterrupted>(error.InnerException);
  // Delays double from 1000 to 8000 and then stay there; seven waits separate eight attempts,
  // which alternate between direct and proxied.
  Assert.Equal(new[] { 1000, 2000, 4000, 8000, 8000, 8000, 8000 }, delays);
  Assert.Equal(new[] { false, true, false, true, false, true, false, true }, proxies);
  delays.Clear();
  // This request ends in InvalidDataException without a single backoff wait, so only transport
  // failures are retried.
  Assert.Throws<InvalidDataException>(() => ResumableMinimapDownload.Download(uri, hash, 1000, file, null, (u, proxy) => (HttpWebRequest)WebRequest.Create("https://syravex.example/ghost-downloads/nada"), delays.Add, 1000, 5000));
  Assert.Empty(delays);
 }
}
