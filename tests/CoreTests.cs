using System;
using System.IO;
using System.Text;
using Xunit;

public class CoreTests {
 [Fact]
 public void VerifyManifestChecksSignatureAndExpiry() {
  var good = Support.Envelope(Support.Manifest(1795277500, Support.Now + 3600));
  Assert.Equal(1795277500L, Core.Number(Core.VerifyManifest(good, true), "sequence"));
  // A payload changed after signing no longer matches its signature.
  var outer = Core.Object(good);
  outer["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Support.Manifest(1795277999, Support.Now + 3600)));
  Assert.Throws<InvalidDataException>(() => Core.VerifyManifest(Core.Json.Serialize(outer), false));
  Assert.Throws<InvalidDataException>(() => Core.VerifyManifest("{\"payload\":\"x\"}", false));
  // An expired manifest is refused as current, but a stored copy is still read.
  var expired = Support.Envelope(Support.Manifest(1795277500, Support.Now - 10));
  Assert.Throws<InvalidDataException>(() => Core.VerifyManifest(expired, true));
  Assert.Equal(1795277500L, Core.Number(Core.VerifyManifest(expired, false), "sequence"));
 }

 [Fact]
 public void SafePathKeepsCatalogPathsInsideRoot() {
  var root = Support.Temp();
  Assert.Equal(Path.Combine(root, "data", "things.dat"), Core.SafePath(root, "data/things.dat"));
  foreach (var bad in new[] { "", "/etc/passwd", "C:/x", "c:x", "../x", "a/../../x", "a/./b", "a//b", "a/", "a\\b", "a:b", "a*b", "a\u0001b" })
   Assert.Throws<InvalidDataException>(() => Core.SafePath(root, bad));
 }

 [Fact]
 public void RemoteAcceptsOnlyTheDownloadHost() {
  Assert.Equal("/ghost-downloads/x.zip", Core.Remote("https://syravex.example/ghost-downloads/x.zip").AbsolutePath);
  foreach (var bad in new[] { "http://syravex.example/x", "https://syravex.com/x", "https://syravex.example:8443/x", "https://user:pw@syravex.example/x", "/x", "ftp://syravex.example/x", "" })
   Assert.Throws<InvalidDataException>(() => Core.Remote(bad));
 }

 [Fact]
 public void AcceptRefusesSequencesBelowFloorOrStoredManifest() {
  var home = Support.NewHome();
  Assert.Throws<InvalidDataException>(() => ManifestTrust.Accept(Support.Envelope(Support.Manifest(1795277435, Support.Now + 3600)), true));
  Assert.False(File.Exists(Path.Combine(home, "trusted-manifest.json")));
  var newer = Support.Envelope(Support.Manifest(1795277600, Support.Now + 3600));
  ManifestTrust.Accept(newer, true);
  Assert.Equal(newer, File.ReadAllText(Path.Combine(home, "trusted-manifest.json")));
  // The stored sequence raises the floor; the same sequence is accepted again.
  Assert.Throws<InvalidDataException>(() => ManifestTrust.Accept(Support.Envelope(Support.Manifest(1795277599, Support.Now + 3600)), true));
  ManifestTrust.Accept(newer, true);
 }
}
