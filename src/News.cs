/*
 * Loads news items from a remote JSON feed, then falls back to a local cache file and then to an
 * embedded resource. FetchAsync returns the first source whose text passes Parse. Parse rejects
 * the whole feed if any item is bad. Every path caps input at MaxBytes and decodes it as strict
 * UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal static class NewsFeed {
 /// <summary>
 /// 262144 bytes, shared by the download loop, ReadLimited, Parse and the serializer's
 /// MaxJsonLength.
 /// </summary>
 const int MaxBytes = 256 * 1024;
 const string FeedUrl = "https://syravex.com/launcher-news.json";
 /// <summary>
 /// The true flag makes invalid byte sequences throw instead of turning into replacement
 /// characters.
 /// </summary>
 static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
 public static List<NewsEntry> Parse(string json) {
  if (json == null || Utf8.GetByteCount(json) > MaxBytes) throw new InvalidDataException("Feed muito grande.");
  // GetString keeps a leading byte order mark as U+FEFF, so it is removed before the text is
  // deserialized.
  if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
  var s = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 12 };
  var root = s.DeserializeObject(json) as Dictionary<string, object>;
  object schema, rows;
  // schema must come back as the int 1, so a string such as "1" fails the is-int test; items must
  // also be present.
  if (root == null || !root.TryGetValue("schema", out schema) || !(schema is int) || (int)schema != 1 || !root.TryGetValue("items", out rows)) throw new InvalidDataException("Formato de notícias inválido.");
  var items = rows as object[];
  if (items == null || items.Length < 1 || items.Length > 20) throw new InvalidDataException("Quantidade de notícias inválida.");
  var result = new List<NewsEntry>();
  var keys = new HashSet<string>(StringComparer.Ordinal);
  foreach (var raw in items) {
   var row = raw as Dictionary<string, object>;
   if (row == null) throw new InvalidDataException("Notícia inválida.");
   // Every field is required. Text trims each one and applies its length limit, so date is at most
   // 10 characters before the exact format check.
   var item = new NewsEntry { Id = Text(row, "id", 64), Date = Text(row, "date", 10), Category = Text(row, "category", 36), Title = Text(row, "title", 100), Summary = Text(row, "summary", 500), Url = SafeUrl(Text(row, "url", 1024)) };
   // Ids may use only lowercase ASCII letters, digits and hyphens: "patch-2" passes, while "Patch"
   // throws.
   foreach (char c in item.Id) if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') throw new InvalidDataException("Identificador de notícia inválido.");
   if (!keys.Add(item.Id)) throw new InvalidDataException("Notícia duplicada.");
   // Only the format matters here; a month of 13 throws, and the parsed value is discarded.
   DateTime d; if (!DateTime.TryParseExact(item.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) throw new InvalidDataException("Data de notícia inválida.");
   result.Add(item);
  }
  return result;
 }
 /// <summary>
 /// Returns the trimmed string. It throws if the key is missing, the value is not a string, the
 /// trimmed text is empty or too long, or it holds angle brackets or any control character.
 /// </summary>
 static string Text(Dictionary<string, object> row, string key, int maxLength) {
  object value; if (!row.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Campo de notícia inválido.");
  string clean = ((string)value).Trim();
  if (clean.Length < 1 || clean.Length > maxLength || clean.IndexOf('<') >= 0 || clean.IndexOf('>') >= 0) throw new InvalidDataException("Texto de notícia inválido.");
  foreach (char c in clean) if (char.IsControl(c)) throw new InvalidDataException("Texto de notícia inválido.");
  return clean;
 }
 /// <summary>
 /// Accepts only https links to syravex.com on port 443 with no user info or query, and only the
 /// listed paths. Fragments are not checked here.
 /// </summary>
 static string SafeUrl(string text) {
  Uri u;
  if (!Uri.TryCreate(text, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps || !string.Equals(u.Host, "syravex.com", StringComparison.OrdinalIgnoreCase) || u.Port != 443 || u.UserInfo.Length != 0 || u.Query.Length != 0) throw new InvalidDataException("Link de notícia inválido.");
  string path = u.AbsolutePath;
  if (path != "/" && path != "/index.html" && path != "/wiki.html" && path != "/ghost/" && path != "/ghost/index.html" && path != "/ghost/wiki.html") throw new InvalidDataException("Página de notícia não permitida.");
  // Decodes the original text so that percent-encoded control characters, quotes or angle brackets
  // are caught too; the result returned is the normalized AbsoluteUri.
  string decoded = Uri.UnescapeDataString(text);
  foreach (char c in decoded) if (char.IsControl(c) || c == '"' || c == '<' || c == '>') throw new InvalidDataException("Link de notícia inválido.");
  return u.AbsoluteUri;
 }
 static async Task<string> DownloadAsync() {
  // The same 8 seconds apply through both the token and the client timeout. Redirects are not
  // followed, so a 3xx response fails EnsureSuccessStatusCode.
  using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
  using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
  using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) }) {
   using (var response = await client.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false)) {
    response.EnsureSuccessStatusCode();
    // A missing Content-Length counts as 0 and passes; the read loop still enforces the cap.
    if ((int)response.StatusCode >= 300 || response.Content.Headers.ContentLength.GetValueOrDefault() > MaxBytes) throw new InvalidDataException("Resposta de notícias inválida.");
    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
    using (var memory = new MemoryStream()) {
     byte[] chunk = new byte[8192]; int n;
     while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token).ConfigureAwait(false)) > 0) {
      // Checked before writing, so the buffer never exceeds MaxBytes: with 258048 bytes held, a
      // full 8192-byte chunk would make 266240 and throws.
      if (memory.Length + n > MaxBytes) throw new InvalidDataException("Feed muito grande.");
      memory.Write(chunk, 0, n);
     }
     return Utf8.GetString(memory.ToArray());
    }
   }
  }
 }
 static string ReadLimited(Stream stream) { using (var memory = new MemoryStream()) { byte[] chunk = new byte[8192]; int n; while ((n = stream.Read(chunk, 0, chunk.Length)) > 0) { if (memory.Length + n > MaxBytes) throw new InvalidDataException("Feed muito grande."); memory.Write(chunk, 0, n); } return Utf8.GetString(memory.ToArray()); } }
 /// <summary>
 /// Writes a uniquely named temp file, then Replace or Move puts it in place, so readers never see
 /// a half-written cache. Errors are swallowed, and the finally block deletes any leftover temp
 /// file.
 /// </summary>
 static void SaveCache(string json) {
  string t = null;
  try {
   Directory.CreateDirectory(Core.Home);
   string f = Path.Combine(Core.Home, "launcher-news.json");
   t = Path.Combine(Core.Home, "launcher-news-" + Guid.NewGuid().ToString("N") + ".tmp");
   File.WriteAllText(t, json, Utf8);
   if (File.Exists(f)) File.Replace(t, f, null); else File.Move(t, f);
  } catch { }
  finally { try { if (t != null && File.Exists(t)) File.Delete(t); } catch { } }
 }
 public static async Task<NewsResult> FetchAsync() {
  // Parse runs before SaveCache, so an invalid remote feed never overwrites a good cache; any
  // failure falls through to the next source.
  try { string remote = await DownloadAsync().ConfigureAwait(false); var remoteItems = Parse(remote); SaveCache(remote); return new NewsResult { Items = remoteItems, Message = "Novidades atualizadas." }; } catch { }
  try { using (var f = File.OpenRead(Path.Combine(Core.Home, "launcher-news.json"))) return new NewsResult { Items = Parse(ReadLimited(f)), Message = "Exibindo as últimas novidades salvas." }; } catch { }
  try { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SYRAVEX.News")) if (s != null) return new NewsResult { Items = Parse(ReadLimited(s)), Message = "Novidades incluídas nesta versão do launcher." }; } catch { }
  return new NewsResult { Message = "Não foi possível carregar as novidades. Tente atualizar novamente." };
 }
}
/// <summary>
/// Items starts as an empty list, so even the result returned when every source fails has a
/// non-null list.
/// </summary>
internal sealed class NewsResult { public List<NewsEntry> Items = new List<NewsEntry>(); public string Message = ""; }
