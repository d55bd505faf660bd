/*
 * Fetches the manifest over HTTPS from one fixed address, accepts it only if its sequence does not
 * go backwards, and prepares the optional HD minimap pack that the manifest describes. Prepare
 * drives the minimap path. MinimapPackInfo.Read checks the manifest entry against the catalog on
 * disk, and Valid tests any earlier prepared folder. Only when that fails does Prepare download
 * the zip, Build it into base64 shards in a staging folder and swap that folder into place.
 * Runtime then writes a Lua file saying whether the pack is on and where it lives. Small files are
 * replaced through a write-temp-then-replace pattern.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Downloads the manifest text, capped at MaxBytes both in the HTTP response buffer and in the
/// decoded string length.
/// </summary>
internal static class ManifestDownload
{
    internal const int MaxBytes = 2500000;
    /// <summary>
    /// Default handler factory: each attempt gets a fresh handler that follows no redirects, sends
    /// no cookies and uses the system proxy only when the flag is true.
    /// </summary>
    public static string Fetch(Uri uri, Action<string> status)
    {
        return Fetch(uri, status, useProxy => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = useProxy,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        });
    }
    /// <summary>
    /// The handler factory gets false on the first attempt and true on the retry, so the second try
    /// goes through the proxy. Any URI that is not https on the exact host, port 443, with no user
    /// info and the manifest path is refused before any request is made.
    /// </summary>
    internal static string Fetch(Uri uri, Action<string> status, Func<bool, HttpMessageHandler> handlers)
    {
        if (uri == null || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "syravex.com" || uri.Port != 443 ||
            uri.UserInfo.Length != 0 || uri.AbsolutePath != "/ghost-downloads/manifest.json")
            throw new InvalidDataException("Origem do manifesto invalida.");
        Exception last = null;
        // Timeouts, HTTP errors and I/O errors are retried once. Any non-2xx status counts as an
        // HTTP error, so a redirect fails too. InvalidDataException is not caught, so an empty or
        // oversized body fails at once with no retry.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (status != null) status(attempt == 0 ? "Baixando manifesto assinado..." : "Conexao interrompida. Tentando novamente...");
            try
            {
                using (var http = new HttpClient(handlers(attempt != 0)))
                {
                    http.Timeout = TimeSpan.FromSeconds(45);
                    http.MaxResponseContentBufferSize = MaxBytes;
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("SYRAVEX-Launcher/0.15.7");
                    using (var r = http.GetAsync(uri, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult())
                    {
                        r.EnsureSuccessStatusCode(); var t = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (String.IsNullOrWhiteSpace(t) || t.Length > MaxBytes) throw new InvalidDataException("Manifesto vazio ou muito grande."); return t;
                    }
                }
            }
            catch (OperationCanceledException ex) { last = ex; }
            catch (HttpRequestException ex) { last = ex; }
            catch (IOException ex) { last = ex; }
        }
        // Reached only after both attempts failed, with the last transport error kept as the inner
        // exception.
        throw new IOException("Nao foi possivel baixar o manifesto apos duas tentativas. Verifique a conexao e tente novamente.", last);
    }
}
/// <summary>
/// Refuses a newly verified manifest that is older than what was stored before, and a launcher
/// version lower than the running one.
/// </summary>
internal static class ManifestTrust
{
    public static Dictionary<string, object> Accept(string envelope, bool current)
    {
        // The sequence floor starts at a built-in constant and is raised to the highest sequence
        // found in either stored manifest. A new manifest with an equal sequence passes, and a
        // lower one is refused. Example: if the stored files hold the constant plus 5 and the
        // constant plus 9, only sequences of at least the constant plus 9 pass.
        var info = Core.VerifyManifest(envelope, current); long s = Core.Number(info, "sequence"), floor = 1795277436;
        var paths = new[] { Path.Combine(Core.Home, "latest-manifest.json"), Path.Combine(Core.Home, "trusted-manifest.json") };
        // Stored files are verified again, with false as the second argument, before their
        // sequence raises the floor.
        foreach (var item in paths) if (File.Exists(item)) { var old = Core.VerifyManifest(File.ReadAllText(item), false); floor = Math.Max(floor, Core.Number(old, "sequence")); }
        if (s < floor) throw new InvalidDataException("Atualizacao antiga recusada. Tente novamente para obter a versao atual.");
        // The envelope goes to a uniquely named temp file and is flushed to disk before it
        // replaces trusted-manifest.json, so a crash leaves either the old file or the new one
        // whole. The finally removes the temp if the swap did not consume it. Only
        // trusted-manifest.json is written here, although both files are read above.
        Directory.CreateDirectory(Core.Home); var trusted = Path.Combine(Core.Home, "trusted-manifest.json"); var temp = trusted + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = new UTF8Encoding(false).GetBytes(envelope); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(trusted)) File.Replace(temp, trusted, null); else File.Move(temp, trusted);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return info;
    }
    /// <summary>
    /// Compares the manifest version against the running assembly's major.minor.build only,
    /// ignoring revision. An equal version is accepted, and only a lower one is refused as a
    /// downgrade.
    /// </summary>
    public static void CheckLauncher(Dictionary<string, object> info) { Version available; if (!Version.TryParse(Core.Text(info, "version"), out available)) throw new InvalidDataException("Versao do launcher invalida."); var current = Assembly.GetExecutingAssembly().GetName().Version; if (available < new Version(current.Major, current.Minor, current.Build)) throw new InvalidDataException("Downgrade do launcher recusado."); }
}
/// <summary>
/// Load treats a missing, unreadable or malformed file as off, and also an enabled value that is
/// not a JSON boolean. Save writes a one-key JSON object through Atomic after creating the folder.
/// </summary>
internal static class MinimapOptions { public static bool Load(string path) { try { object value; return File.Exists(path) && Core.Object(File.ReadAllText(path)).TryGetValue("enabled", out value) && value is bool && (bool)value; } catch { return false; } } public static void Save(string path, bool enabled) { Directory.CreateDirectory(Path.GetDirectoryName(path)); MinimapPack.Atomic(path, Encoding.UTF8.GetBytes(Core.Json.Serialize(new Dictionary<string, object> { { "enabled", enabled } }))); } }
/// <summary>
/// Read takes optional_assets.minimap_hd from the manifest and checks it against the catalog file
/// on disk, throwing on any failed check. The catalog must match the hash in the pack entry and in
/// the manifest's files list, which must hold exactly one entry for that path. Its four levels list
/// tiles as [hash, size]. Tiles are deduplicated by hash, but a repeated hash must keep its size.
/// PngBytes must equal the sum of sizes, and PreparedBytes the sum of base64 lengths, 4 ×
/// ceil(n/3), so a 100-byte tile counts 136.
/// </summary>
internal sealed class MinimapPackInfo { public string CatalogHash, ArchiveHash, Url; public long ArchiveSize, PreparedBytes, PngBytes; public Dictionary<string, long> Files; public static MinimapPackInfo Read(Dictionary<string, object> manifest, string clientRoot) { object raw; if (!manifest.TryGetValue("optional_assets", out raw) || !((Dictionary<string, object>)raw).TryGetValue("minimap_hd", out raw)) throw new InvalidDataException("O pacote do minimapa HD nao esta disponivel nesta atualizacao."); var p = (Dictionary<string, object>)raw; var info = new MinimapPackInfo { CatalogHash = Core.Text(p, "catalog_sha256"), ArchiveHash = Core.Text(p, "archive_sha256"), ArchiveSize = Core.Number(p, "archive_size"), PreparedBytes = Core.Number(p, "prepared_bytes"), PngBytes = Core.Number(p, "png_bytes"), Url = Core.Text(p, "url"), Files = new Dictionary<string, long>(StringComparer.Ordinal) }; if (Core.Number(p, "format") != 1 || !Hex(info.CatalogHash) || !Hex(info.ArchiveHash) || info.ArchiveSize < 1 || info.ArchiveSize > 2147483648 || info.PreparedBytes < 1 || info.PreparedBytes > 3221225472) throw new InvalidDataException("Limites do pacote de mapa invalidos."); var url = Core.Remote(info.Url); if (url.Query.Length != 0 || url.AbsolutePath != "/ghost-downloads/atlas-hd/packs/" + info.ArchiveHash + "/map.zip") throw new InvalidDataException("Origem do mapa invalida."); var relative = Core.Text(p, "catalog_path"); if (relative != "modules/game_minimap/hd-index.json") throw new InvalidDataException(); var entry = ((IEnumerable)manifest["files"]).Cast<object>().Select(x => (Dictionary<string, object>)x).Single(x => Core.Text(x, "path") == relative); var path = Core.SafePath(clientRoot, relative); if (Core.Text(entry, "sha256") != info.CatalogHash || Core.HashFile(path) != info.CatalogHash) throw new InvalidDataException("Catalogo do mapa nao confere."); var root = Core.Object(File.ReadAllText(path)); if (Core.Number(root, "schema") != 1) throw new InvalidDataException(); var levels = ((IEnumerable)root["levels"]).Cast<object>().ToArray(); if (levels.Length != 4) throw new InvalidDataException(); foreach (Dictionary<string, object> level in levels) foreach (var tile in (Dictionary<string, object>)level["tiles"]) { var values = ((IEnumerable)tile.Value).Cast<object>().ToArray(); var hash = Convert.ToString(values[0]); var size = Convert.ToInt64(values[1]); if (values.Length != 2 || !Hex(hash) || size < 64 || size > 2097152) throw new InvalidDataException(); long old; if (info.Files.TryGetValue(hash, out old) && old != size) throw new InvalidDataException(); info.Files[hash] = size; } if (info.Files.Count < 1 || info.Files.Count > 20000 || info.Files.Count != Core.Number(p, "entries") || info.Files.Values.Sum() != info.PngBytes || info.Files.Values.Sum(n => 4L * ((n + 2) / 3)) != info.PreparedBytes) throw new InvalidDataException("Pacote e catalogo do mapa diferentes."); return info; } internal static bool Hex(string s) { return s != null && s.Length == 64 && Regex.IsMatch(s, "\\A[0-9a-f]{64}\\z"); } }
/// <summary>
/// Writes, validates and deletes the prepared minimap folder, and describes it to the client.
/// </summary>
internal static class MinimapPack
{
    /// <summary>
    /// Extra entropy for DPAPI, so ready.bin only decrypts with this value under the same Windows
    /// user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("SYRAVEX.Minimap.Prepared.v1");
    /// <summary>
    /// Each shard file holds at most 512 MiB of base64. With up to 8 shards a pack can reach 4 GiB,
    /// above the 3 GiB allowed for PreparedBytes.
    /// </summary>
    private const long ShardLimit = 512L * 1024 * 1024;
    /// <summary>
    /// Used by Runtime to get the 8.3 short form of the pack folder path.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)] static extern uint GetShortPathName(string path, StringBuilder output, uint size);
    /// <summary>
    /// The temp file is flushed to disk before File.Replace or File.Move swaps it in, so readers
    /// see either the old content or the complete new content. The finally deletes the temp only if
    /// the swap left it behind.
    /// </summary>
    public static void Atomic(string path, byte[] bytes) { var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>
    /// Throws unless the folder is not a reparse point, has no subfolders and holds no
    /// reparse-point files, so a prepared folder is always flat.
    /// </summary>
    static void FlatPrivate(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || Directory.GetDirectories(path).Length != 0 || Directory.GetFiles(path).Any(f => (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)) throw new InvalidDataException("Pasta do pacote invalida."); }
    /// <summary>
    /// Deletes only a folder whose full path starts with parent plus a separator, compared
    /// case-insensitively. The parent must not be a reparse point, and FlatPrivate must pass first.
    /// Files are removed before the folder so the non-recursive Directory.Delete can succeed.
    /// </summary>
    static void DeletePrepared(string path, string parent) { var full = Path.GetFullPath(path); var root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(); if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(); FlatPrivate(full); foreach (var f in Directory.GetFiles(full)) File.Delete(f); Directory.Delete(full, false); }
    /// <summary>
    /// Decryption fails for a file written under another user or altered on disk. Decrypted state
    /// over 20000 bytes is refused before parsing.
    /// </summary>
    static Dictionary<string, object> ReadState(string dir) { var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(dir, "ready.bin")), Entropy, DataProtectionScope.CurrentUser); if (bytes.Length > 20000) throw new InvalidDataException(); return Core.Object(Encoding.UTF8.GetString(bytes)); }
    /// <summary>
    /// Returns true only when every check holds. It returns false on the first mismatch or on any
    /// exception, which makes Prepare rebuild from the archive.
    /// </summary>
    public static bool Valid(string dir, MinimapPackInfo info, Action<string, int> progress)
    {
        try
        {
            if (!Directory.Exists(dir)) return false; FlatPrivate(dir); var state = ReadState(dir);
            // The state must name this catalog and archive, so a pack built from an older update
            // is not reused.
            if (Core.Number(state, "schema") != 1 || Core.Text(state, "catalog") != info.CatalogHash || Core.Text(state, "archive") != info.ArchiveHash) return false;
            // The index file's hash must equal the one sealed in the encrypted state, so an edited
            // index is rejected.
            var index = Path.Combine(dir, "pack-index.json"); if (Core.HashFile(index) != Core.Text(state, "index_sha256")) return false;
            var catalog = Core.Object(File.ReadAllText(index)); if (Core.Number(catalog, "schema") != 1 || Core.Text(catalog, "catalog") != info.CatalogHash) return false;
            var files = (Dictionary<string, object>)catalog["files"]; var shards = ((IEnumerable)state["shards"]).Cast<object>().Select(x => (Dictionary<string, object>)x).ToArray();
            if (files.Count != info.Files.Count || shards.Length < 1 || shards.Length > 8) return false;
            long total = 0;
            // Shard i lives in i.bin, and its length and hash must match the state. Progress runs
            // from 90 toward 98: with 2 shards it reports 94, then 98.
            for (var i = 0; i < shards.Length; i++) { var shard = shards[i]; var file = Path.Combine(dir, i + ".bin"); long size = Core.Number(shard, "size"); if (size < 1 || size > ShardLimit || !File.Exists(file) || new FileInfo(file).Length != size || Core.HashFile(file) != Core.Text(shard, "sha256")) return false; total += size; progress("Conferindo minimapa HD completo... " + (i + 1) + "/" + shards.Length, 90 + (i + 1) * 8 / shards.Length); }
            if (total != info.PreparedBytes) return false;
            // Each catalog tile must map to [shard, offset, length] with an existing shard number
            // and a length equal to the base64 size of its PNG. The range must also end inside
            // that shard.
            foreach (var pair in info.Files) { object raw; if (!files.TryGetValue(pair.Key, out raw)) return false; var value = ((IEnumerable)raw).Cast<object>().Select(x => Convert.ToInt64(x)).ToArray(); if (value.Length != 3 || value[0] < 0 || value[0] >= shards.Length || value[1] < 0 || value[2] != 4L * ((pair.Value + 2) / 3) || value[1] + value[2] > Core.Number(shards[(int)value[0]], "size")) return false; }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Passes the rechecked archive URL, hash and size to the resumable downloader along with the
    /// target file.
    /// </summary>
    public static void Download(MinimapPackInfo info, string file, Action<string, int> progress) { ResumableMinimapDownload.Download(Core.Remote(info.Url), info.ArchiveHash, info.ArchiveSize, file, progress); }
    /// <summary>
    /// Streams every zip entry into base64 shard files in stage, then writes pack-index.json and
    /// last the encrypted ready.bin. ready.bin therefore exists only once everything it describes
    /// is on disk. Any mismatch with the catalog throws.
    /// </summary>
    public static void Build(string zip, string stage, MinimapPackInfo info, Action<string, int> progress)
    {
        Core.PrivateDirectory(stage);
        // entries maps each tile hash to [shard number, offset, base64 length], and shards
        // collects {size, sha256} in shard order.
        var entries = new Dictionary<string, object>(StringComparer.Ordinal); var shards = new List<Dictionary<string, object>>(); FileStream output = null; long total = 0, pngTotal = 0; int done = 0;
        // Closes the open shard. Name and length are read before disposal, the data is flushed to
        // disk, then it is hashed from the file and recorded. After this add, shards.Count names
        // the next shard file.
        Action close = delegate { if (output != null) { var path = output.Name; var size = output.Length; output.Flush(true); output.Dispose(); output = null; shards.Add(new Dictionary<string, object> { { "size", size }, { "sha256", Core.HashFile(path) } }); } };
        try
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                // This equal count, together with the checks below that each name is in the
                // catalog and none repeats, makes the archive's image set exactly the catalog's.
                if (archive.Entries.Count != info.Files.Count) throw new InvalidDataException("Numero de imagens diferente.");
                foreach (var entry in archive.Entries)
                {
                    // The upper 16 bits hold a Unix mode, and 0xF000/0xA000 is the file-type
                    // mask/symlink type. Symlink entries are rejected.
                    if (!Regex.IsMatch(entry.FullName, "\\Afiles/[0-9a-f]{64}\\.png\\z") || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Arquivo de mapa invalido.");
                    // Skips the six characters of files/ to take the hash from the name.
                    string hash = entry.FullName.Substring(6, 64); long expected;
                    if (!info.Files.TryGetValue(hash, out expected) || entry.Length != expected || entries.ContainsKey(hash)) throw new InvalidDataException();
                    // Reads exactly the expected byte count and then requires end of stream, so a
                    // short or overlong entry fails. The int cast is bounded by the 2 MiB tile
                    // limit checked in Read.
                    var bytes = new byte[(int)expected]; using (var stream = entry.Open()) { int pos = 0; while (pos < bytes.Length) { int n = stream.Read(bytes, pos, bytes.Length - pos); if (n <= 0) break; pos += n; } if (pos != bytes.Length || stream.ReadByte() != -1) throw new InvalidDataException(); }
                    // The content must hash to its own name and begin with the PNG signature
                    // bytes. Offsets 16 to 23 are the IHDR width and height, each required to be
                    // 512.
                    if (Core.Hash(bytes) != hash || bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71 || bytes[16] != 0 || bytes[17] != 0 || bytes[18] != 2 || bytes[19] != 0 || bytes[20] != 0 || bytes[21] != 0 || bytes[22] != 2 || bytes[23] != 0) throw new InvalidDataException("Imagem do mapa corrompida.");
                    var base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes));
                    // A new shard starts when this image would push the current one past
                    // ShardLimit. One image's base64 is far below the limit, so no shard is left
                    // empty.
                    if (output != null && output.Length + base64.Length > ShardLimit) close();
                    if (output == null) output = new FileStream(Path.Combine(stage, shards.Count + ".bin"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072);
                    // The offset is the shard position before the write, and Valid later bounds it
                    // against the shard size.
                    entries.Add(hash, new object[] { shards.Count, output.Position, base64.Length }); output.Write(base64, 0, base64.Length); total += base64.Length; pngTotal += expected;
                    // Progress moves from 73 toward 89 every 100 images: 5000 of 10000 done
                    // reports 81.
                    if (++done % 100 == 0) progress("Preparando mapa HD antes de jogar... " + done + " / " + info.Files.Count, 73 + (int)(done * 16L / info.Files.Count));
                }
            }
            // The last shard is closed before the totals are compared with the catalog's declared
            // byte counts.
            close(); if (total != info.PreparedBytes || pngTotal != info.PngBytes || entries.Count != info.Files.Count || shards.Count > 8) throw new InvalidDataException();
            // The index lists only shard sizes, while their hashes go into the encrypted state.
            var catalog = new Dictionary<string, object> { { "schema", 1 }, { "catalog", info.CatalogHash }, { "files", entries }, { "shards", shards.Select(s => s["size"]).ToArray() } }; var indexPath = Path.Combine(stage, "pack-index.json"); File.WriteAllText(indexPath, Core.Json.Serialize(catalog), new UTF8Encoding(false));
            var state = new Dictionary<string, object> { { "schema", 1 }, { "catalog", info.CatalogHash }, { "archive", info.ArchiveHash }, { "index_sha256", Core.HashFile(indexPath) }, { "shards", shards } }; var stateBytes = Encoding.UTF8.GetBytes(Core.Json.Serialize(state));
            File.WriteAllBytes(Path.Combine(stage, "ready.bin"), ProtectedData.Protect(stateBytes, Entropy, DataProtectionScope.CurrentUser));
        }
        finally { if (output != null) output.Dispose(); }
    }
    /// <summary>
    /// Builds a Lua string literal with every byte as a three-digit decimal escape, so bytes in any
    /// encoding pass through unchanged: bytes 65 and 47 give \065\047 inside the quotes.
    /// </summary>
    static string LuaBytes(byte[] bytes) { var s = new StringBuilder("\""); foreach (var b in bytes) s.Append('\\').Append(b.ToString("D3")); return s.Append('"').ToString(); }
    /// <summary>
    /// Writes data/syravex_runtime/minimap.lua under the client root, returning a Lua table. When
    /// disabled, the table only holds enabled=false.
    /// </summary>
    public static void Runtime(string root, bool enabled, string pack, string catalog)
    {
        var dir = Path.Combine(root, "data", "syravex_runtime"); Directory.CreateDirectory(dir); var text = "return {enabled=false}\n";
        if (enabled)
        {
            // Tries the short 8.3 path first. GetShortPathName returns the needed size when the
            // buffer is too small, so only a result smaller than the capacity counts as success.
            // The full path is always added after it.
            var dirs = new List<string>(); var builder = new StringBuilder(32768); uint n = GetShortPathName(pack, builder, (uint)builder.Capacity); if (n > 0 && n < builder.Capacity) dirs.Add(builder.ToString()); dirs.Add(pack);
            // Each candidate is written with forward slashes in both the system ANSI code page and
            // UTF-8. Distinct drops repeats, for example when a path is pure ASCII and both
            // encodings give the same bytes.
            var lua = new List<string>(); foreach (var d in dirs) { lua.Add(LuaBytes(Encoding.Default.GetBytes(d.Replace('\\', '/')))); lua.Add(LuaBytes(Encoding.UTF8.GetBytes(d.Replace('\\', '/')))); }
            // The catalog value goes into single quotes unescaped. Prepare passes the catalog
            // hash, which Read limited to lowercase hex.
            text = "return {enabled=true,catalog='" + catalog + "',directories={" + String.Join(",", lua.Distinct().ToArray()) + "}}\n";
        }
        MinimapPack.Atomic(Core.SafePath(root, "data/syravex_runtime/minimap.lua"), new UTF8Encoding(false).GetBytes(text));
    }
    /// <summary>
    /// When disabled, only the runtime file is rewritten to off, without reading the manifest's
    /// pack entry. When enabled, the catalog hash names the prepared folder, and a valid folder is
    /// reused without any download.
    /// </summary>
    public static void Prepare(string home, string clientRoot, Dictionary<string, object> manifest, bool enabled, Action<string, int> progress)
    {
        if (!enabled) { Runtime(clientRoot, false, null, null); return; }
        var info = MinimapPackInfo.Read(manifest, clientRoot); var maps = Path.Combine(home, "minimap-hd"); var prepared = Core.SafePath(home, "minimap-hd/" + info.CatalogHash); Core.PrivateDirectory(maps);
        if (!Valid(prepared, info, progress))
        {
            // The zip is named by archive hash, so a partial file from an earlier run counts as
            // already downloaded. The space needed is the rest of the archive plus the prepared
            // size plus 64 MiB. Example: a 1000 MiB archive with 400 MiB present and 1500 MiB
            // prepared needs 2164 MiB free.
            var zip = Core.SafePath(home, "minimap-downloads/" + info.ArchiveHash + ".zip"); long current = File.Exists(zip) ? new FileInfo(zip).Length : 0; var drive = new DriveInfo(Path.GetPathRoot(home)); long need = Math.Max(0, info.ArchiveSize - current) + info.PreparedBytes + 64L * 1024 * 1024;
            if (drive.AvailableFreeSpace < need) throw new IOException("Espaco insuficiente. Sao necessarios cerca de 4 GB livres para preparar o minimapa HD.");
            Download(info, zip, progress); var stage = Path.Combine(maps, "prepare-" + Guid.NewGuid().ToString("N"));
            // The new pack is built in a unique staging folder and replaces the old prepared
            // folder only after Build succeeds. The finally removes the stage if the move never
            // happened.
            try { Build(zip, stage, info, progress); if (Directory.Exists(prepared)) DeletePrepared(prepared, maps); Directory.Move(stage, prepared); }
            finally { if (Directory.Exists(stage)) DeletePrepared(stage, maps); }
            // The zip is deleted only after a successful swap, so a failed build keeps it for the
            // next try.
            File.Delete(zip);
        }
        // Progress reaches 100 only after the runtime file points at the prepared folder.
        Runtime(clientRoot, true, prepared, info.CatalogHash); progress("Minimapa HD completo pronto. Abrindo cliente...", 100);
    }
}
internal sealed class NewsEntry { public string Id, Date, Category, Title, Summary, Url; }
