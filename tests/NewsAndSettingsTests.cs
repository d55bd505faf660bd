/*
 * Tests the news-feed parser against valid and broken feeds, checks the embedded feed, and
 * round-trips the graphics and minimap settings through their JSON files and the Lua file written
 * for the client. Feed wraps items in a schema object, so each bad case changes exactly one rule
 * of Good.
 */
using System.IO;
using System.Linq;
using Xunit;

public class NewsAndSettingsTests {
 static string Feed(string item, int schema = 1) { return "{\"schema\":" + schema + ",\"items\":[" + item + "]}"; }
 /// <summary>
 /// A valid item; the padded title shows that Parse trims text fields.
 /// </summary>
 const string Good = "{\"id\":\"abc-1\",\"date\":\"2026-12-01\",\"category\":\"Guia\",\"title\":\" Titulo \",\"summary\":\"Resumo\",\"url\":\"https://syravex.com/wiki.html#x\"}";

 [Fact]
 public void ParseAcceptsValidFeedAndRefusesBrokenRules() {
  // A leading byte-order mark is accepted.
  var items = NewsFeed.Parse("\uFEFF" + Feed(Good));
  Assert.Equal("Titulo", items.Single().Title);
  // In order: wrong schema number, schema given as a string, an empty item, a duplicate id, an
  // uppercase id, month 13, markup in the summary, a blank category, another host, another page, a
  // query instead of a fragment, an escaped fragment, a missing summary, and 21 items.
  var bad = new[] {
   Feed(Good, 2), "{\"schema\":\"1\",\"items\":[" + Good + "]}", Feed(""), Feed(Good + "," + Good),
   Feed(Good.Replace("abc-1", "ABC")), Feed(Good.Replace("2026-12-01", "2026-13-01")), Feed(Good.Replace("Resumo", "<b>")),
   Feed(Good.Replace("\"Guia\"", "\"   \"")), Feed(Good.Replace("syravex.com/wiki.html", "evil.example/wiki.html")),
   Feed(Good.Replace("wiki.html#x", "other.html")), Feed(Good.Replace("#x", "?q=1")), Feed(Good.Replace("#x", "#%22")),
   Feed(Good.Replace(",\"summary\":\"Resumo\"", "")), Feed(string.Join(",", Enumerable.Range(0, 21).Select(i => Good.Replace("abc-1", "n" + i)))) };
  foreach (var json in bad) Assert.Throws<InvalidDataException>(() => NewsFeed.Parse(json));
 }

 [Fact]
 public void EmbeddedFeedParses() {
  // The resource must exist in the assembly that holds Core and must parse to two or three items.
  using (var stream = typeof(Core).Assembly.GetManifestResourceStream("SYRAVEX.News"))
   Assert.InRange(NewsFeed.Parse(new StreamReader(stream).ReadToEnd()).Count, 2, 3);
 }

 [Fact]
 public void SettingsAreSavedLoadedAndWrittenForTheClient() {
  var home = Support.NewHome(); string graphics = Path.Combine(home, "graphics-settings.json"), minimap = Path.Combine(home, "minimap-settings.json");
  // With no file saved yet, Load returns false.
  Assert.False(GraphicsOptions.Load(graphics));
  GraphicsOptions.Save(graphics, true); MinimapOptions.Save(minimap, false);
  Assert.True(GraphicsOptions.Load(graphics)); Assert.False(MinimapOptions.Load(minimap));
  GraphicsOptions.Save(graphics, false); MinimapOptions.Save(minimap, true);
  Assert.False(GraphicsOptions.Load(graphics)); Assert.True(MinimapOptions.Load(minimap));
  var root = Support.Temp(); var lua = Path.Combine(root, "data", "syravex_runtime", "graphics.lua");
  // PrepareClient creates the runtime folder under the client root and overwrites graphics.lua
  // with a one-line Lua table on every call.
  GraphicsOptions.PrepareClient(root, true); Assert.Equal("return {enabled=true}\n", File.ReadAllText(lua));
  GraphicsOptions.PrepareClient(root, false); Assert.Equal("return {enabled=false}\n", File.ReadAllText(lua));
 }
}
