/*
 * Unit tests that call Core, ManifestTrust and ManifestDownload directly, with no network. They
 * cover manifest signature and expiry, validation of catalog paths and remote URLs, the sequence
 * floor for trusted manifests, and the origin checks and retry rule of the manifest fetch. The
 * fetch test passes in a handler factory whose Answer returns a fixed response. The factory also
 * records, for each attempt, whether a proxy was requested. The ManifestTrust test relies on
 * Support.NewHome giving a fresh home, so no trusted manifest is stored when it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class CoreTests {
 [Fact]
 public void VerifyManifestChecksSignatureAndExpiry() {
  // The second argument to VerifyManifest requires an unexpired manifest, which is why the expired
  // copy further down passes only when false is given.
  var good = Support.Envelope(Support.Manifest(1795277500, Support.Now + 3600));
  Assert.Equal(1795277500L, Core.Number(Core.VerifyManifest(good, true), "sequence"));
  // A payload changed after signing no longer matches its signature.
  var outer = Core.Object(good);
  // Only the payload is replaced and the old signature is kept, so the check must cover the
  // payload bytes themselves, not just the field layout.
  outer["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Support.Manifest(1795277999, Support.Now + 3600)));
  Assert.Throws<InvalidDataException>(() => Core.VerifyManifest(Core.Json.Serialize(outer), false));
  // An envelope with no signature field at all is refused; the check is not skipped.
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
  // Each bad path breaks one rule: empty, rooted or drive-qualified, parent or current segments,
  // empty segments, a trailing slash, a backslash, or a colon, asterisk or control character.
  foreach (var bad in new[] { "", "/etc/passwd", "C:/x", "c:x", "../x", "a/../../x", "a/./b", "a//b", "a/", "a\\b", "a:b", "a*b", "a\u0001b" })
   Assert.Throws<InvalidDataException>(() => Core.SafePath(root, bad));
 }

 [Fact]
 public void RemoteAcceptsOnlyTheDownloadHost() {
  Assert.Equal("/ghost-downloads/x.zip", Core.Remote("https://syravex.example/ghost-downloads/x.zip").AbsolutePath);
  // Scheme, host, port, user info, a relative form and empty input are each refused on their own,
  // so only https on the default port to the exact download host passes.
  foreach (var bad in new[] { "http://syravex.example/x", "https://syravex.com/x", "https://syravex.example:8443/x", "https://user:pw@syravex.example/x", "/x", "ftp://syravex.example/x", "" })
   Assert.Throws<InvalidDataException>(() => Core.Remote(bad));
 }

 [Fact]
 public void AcceptRefusesSequencesBelowFloorOrStoredManifest() {
  var home = Support.NewHome();
  // A sequence under the built-in floor is refused before anything is written, as the next
  // assertion shows.
  Assert.Throws<InvalidDataException>(() => ManifestTrust.Accept(Support.Envelope(Support.Manifest(1795277435, Support.Now + 3600)), true));
  Assert.False(File.Exists(Path.Combine(home, "trusted-manifest.json")));
  var newer = Support.Envelope(Support.Manifest(1795277600, Support.Now + 3600));
  ManifestTrust.Accept(newer, true);
  // The stored file holds the envelope text exactly as given, not a reserialized copy.
  Assert.Equal(newer, File.ReadAllText(Path.Combine(home, "trusted-manifest.json")));
  // The stored sequence raises the floor; the same sequence is accepted again.
  Assert.Throws<InvalidDataException>(() => ManifestTrust.Accept(Support.Envelope(Support.Manifest(1795277599, Support.Now + 3600)), true));
  // Accepting the stored sequence again must not throw, so only sequences strictly below the
  // stored one are refused.
  ManifestTrust.Accept(newer, true);
 }

 /// <summary>
 /// Returns a response built by the given function for every request and never opens a connection.
 /// </summary>
 sealed class Answer : HttpMessageHandler {
  readonly Func<HttpResponseMessage> answer;
  public Answer(Func<HttpResponseMessage> answer) { this.answer = answer; }
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) { return Task.FromResult(answer()); }
 }

 [Fact]
 public void FetchRefusesOtherOriginsAndRetriesOnlyTransportErrors() {
  var uri = new Uri("https://syravex.com/ghost-downloads/manifest.json"); var proxies = new List<bool>();
  // Each call of the inner function logs whether a proxy was requested, so proxies ends up with
  // one entry per attempt.
  Func<Func<HttpResponseMessage>, Func<bool, HttpMessageHandler>> handlers = answer => useProxy => { proxies.Add(useProxy); return new Answer(answer); };
  var ok = handlers(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") });
  // Fetch accepts this host, which Remote refuses, and refuses the host that Remote accepts, so
  // each check holds its own origin.
  Assert.Equal("{}", ManifestDownload.Fetch(uri, null, ok));
  foreach (var other in new[] { "https://syravex.com:8443/ghost-downloads/manifest.json", "http://syravex.com/ghost-downloads/manifest.json", "https://syravex.example/ghost-downloads/manifest.json", "https://syravex.com/manifest.json", "https://a@syravex.com/ghost-downloads/manifest.json" })
   Assert.Throws<InvalidDataException>(() => ManifestDownload.Fetch(new Uri(other), null, ok));
  // Every refused URI fails before a handler is built: only the one successful fetch recorded an
  // attempt.
  Assert.Equal(new[] { false }, proxies);
  // An HTTP error is tried again through the proxy; an empty body is refused at once.
  proxies.Clear(); var status = new List<string>();
  // A 503 gets one direct try and then one proxied try before the IOException, which wraps the
  // HttpRequestException. status[1] is the retry notice sent between the two tries.
  var error = Assert.Throws<IOException>(() => ManifestDownload.Fetch(uri, status.Add, handlers(() => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))));
  Assert.IsType<HttpRequestException>(error.InnerException); Assert.Equal(new[] { false, true }, proxies); Assert.Equal("Conexao interrompida. Tentando novamente...", status[1]);
  proxies.Clear();
  Assert.Throws<InvalidDataException>(() => ManifestDownload.Fetch(uri, null, handlers(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(" ") })));
  // A whitespace-only body is a data error rather than a transport error, so it gets a single
  // direct attempt and no retry.
  Assert.Equal(new[] { false }, proxies);
 }
}
