// Stand-in for the servers the launcher talks to, all on 127.0.0.1:443 (stubs/start points the
// names there):
// - syravex.com: the signed manifest and the news feed;
// - syravex.example: the client release (zip and file store), the HD minimap pack and, when offered,
//   a launcher update;
// - game.example/ghost-api: accounts, sessions, characters, Pix orders (a billing stand-in: orders
//   stay unpaid) and the two game tunnels (a plain echo standing in for the game server).
// Everything is computed at start from the command line: --client DIR (the release's files),
// --key PEM, --cert PEM --cert-key PEM, --news JSON, and optionally --launcher FILE --launcher-version V.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
const string Downloads = "https://syravex.example/ghost-downloads/";
var blobs = new Dictionary<string, byte[]>(); // path on syravex.example -> bytes

// The HD minimap pack: four levels of real 512x512 PNG tiles, and the catalog the client ships.
var levels = new List<object>(); var tiles = new Dictionary<string, byte[]>();
for (var level = 0; level < 4; level++)
{
    var keys = new Dictionary<string, object>();
    for (var t = 0; t < 3; t++) { var png = Png.Tile(level, t); var sha = Png.Sha(png); tiles[sha] = png; keys[(32000 + t * 8) + "," + 32000 + "," + (7 - level)] = new object[] { sha, png.Length }; }
    levels.Add(new { floor = 7 - level, tiles = keys });
}
var catalog = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, levels });
var map = Zip(tiles.ToDictionary(p => "files/" + p.Key + ".png", p => p.Value));
var mapSha = Png.Sha(map);
blobs["/ghost-downloads/atlas-hd/packs/" + mapSha + "/map.zip"] = map;

// The client release: every file of --client plus the minimap catalog.
var clientDir = Path.GetFullPath(options["client"]);
var files = Directory.GetFiles(clientDir, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(clientDir, f).Replace('\\', '/'), File.ReadAllBytes);
files["modules/game_minimap/hd-index.json"] = catalog;
var archive = Zip(files);
var archiveSha = Png.Sha(archive);
blobs["/ghost-downloads/releases/" + archiveSha + "/client.zip"] = archive;
foreach (var f in files.Values) blobs["/ghost-downloads/files/" + Png.Sha(f)] = f;

var sequence = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
var manifest = new Dictionary<string, object>
{
    ["sequence"] = sequence, ["expires"] = sequence + 30 * 86400, ["version"] = "1.0.0",
    ["files"] = files.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new { path = p.Key, sha256 = Png.Sha(p.Value), size = p.Value.Length }).ToArray(),
    ["expanded_size"] = files.Values.Sum(f => (long)f.Length),
    ["archive_url"] = Downloads + "releases/" + archiveSha + "/client.zip", ["archive_sha256"] = archiveSha, ["archive_size"] = archive.Length,
    ["file_store"] = Downloads + "files/",
    ["optional_assets"] = new
    {
        minimap_hd = new
        {
            format = 1, catalog_path = "modules/game_minimap/hd-index.json", catalog_sha256 = Png.Sha(catalog),
            url = Downloads + "atlas-hd/packs/" + mapSha + "/map.zip", archive_sha256 = mapSha, archive_size = map.Length,
            entries = tiles.Count, png_bytes = tiles.Values.Sum(p => (long)p.Length), prepared_bytes = tiles.Values.Sum(p => 4L * ((p.Length + 2) / 3))
        }
    }
};
if (options.TryGetValue("launcher", out var launcherFile))
{
    var launcher = File.ReadAllBytes(launcherFile); var sha = Png.Sha(launcher);
    blobs["/ghost-downloads/launcher/" + sha + "/SYRAVEX.Launcher"] = launcher;
    manifest["launcher"] = new { version = options["launcher-version"], sha256 = sha, size = launcher.Length, url = Downloads + "launcher/" + sha + "/SYRAVEX.Launcher" };
}
var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
using var signer = RSA.Create(); signer.ImportFromPem(File.ReadAllText(options["key"]));
var envelope = JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
var news = File.ReadAllBytes(options["news"]);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(options["cert"], options["cert-key"]);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();

app.MapGet("/ghost-downloads/manifest.json", () => Results.Text(envelope, "application/json")).RequireHost("syravex.com");
app.MapGet("/launcher-news.json", () => Results.Bytes(news, "application/json")).RequireHost("syravex.com");
app.MapGet("/ghost-downloads/{**path}", (HttpContext c) => blobs.TryGetValue(c.Request.Path.Value, out var b) ? Results.File(b, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound()).RequireHost("syravex.example");

// The game's API. State lives in memory.
var game = app.MapGroup("/ghost-api").RequireHost("game.example");
var challenges = new ConcurrentDictionary<string, bool>();
var accounts = new ConcurrentDictionary<string, string>(); // account -> password
var characters = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name -> account
var sessions = new ConcurrentDictionary<string, string>(); // token -> account
var orders = new ConcurrentDictionary<string, Order>();
var packages = new Dictionary<string, (int Points, int Cents)> { ["ryo-100"] = (100, 1000), ["ryo-550"] = (550, 5000), ["ryo-1200"] = (1200, 10000) };
IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
string Field(JsonElement b, string key) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : "";
bool SignedIn(JsonElement b) => accounts.TryGetValue(Field(b, "account"), out var password) && password == Field(b, "password");
string Owner(HttpContext c) { var h = c.Request.Headers.Authorization.ToString(); return h.StartsWith("Bearer ") && sessions.TryGetValue(h[7..], out var a) ? a : null; }

game.MapGet("/v1/register/challenge", () => { var id = Png.Hex(RandomNumberGenerator.GetBytes(32)); challenges[id] = true; return Results.Json(new { id, difficulty = 16 }); });
game.MapPost("/v1/accounts/register", (JsonElement b) =>
{
    string id = Field(b, "challenge"), account = Field(b, "account"), character = Field(b, "character");
    var proof = SHA256.HashData(Encoding.UTF8.GetBytes(id + ":" + Field(b, "solution")));
    if (!challenges.TryRemove(id, out _) || proof[0] != 0 || proof[1] != 0) return Fail(400, "Desafio de cadastro invalido ou expirado. Tente novamente.");
    if (account.Length < 3 || Field(b, "password").Length < 12 || character.Length < 3) return Fail(400, "Dados da conta incompletos.");
    if (accounts.ContainsKey(account)) return Fail(409, "Esta conta ja existe. Escolha outro nome.");
    if (!characters.TryAdd(character, account)) return Fail(409, "Este nome de personagem ja esta em uso.");
    accounts[account] = Field(b, "password");
    return Results.Json(new { message = "Conta " + account + " criada. Entre no jogo com " + character + "." });
});
game.MapPost("/v1/sessions", (JsonElement b) =>
{
    if (!SignedIn(b)) return Fail(401, "Conta ou senha incorreta.");
    var token = Png.Hex(RandomNumberGenerator.GetBytes(32)); sessions[token] = Field(b, "account");
    return Results.Json(new { token });
});
game.MapPost("/v1/characters", (JsonElement b) =>
{
    if (!SignedIn(b)) return Fail(401, "Conta ou senha incorreta.");
    var name = Field(b, "character");
    if (name.Length < 3 || !characters.TryAdd(name, Field(b, "account"))) return Fail(409, "Nome de personagem invalido ou em uso.");
    return Results.Json(new { message = "Personagem " + name + " criado." });
});
game.MapPost("/v1/pix/orders", (HttpContext c, JsonElement b) =>
{
    var owner = Owner(c); if (owner == null) return Fail(401, "Sessao expirada. Entre novamente.");
    if (!packages.TryGetValue(Field(b, "package_id"), out var package)) return Fail(400, "Pacote desconhecido.");
    var id = Guid.NewGuid().ToString("D");
    // Unlike a real Pix copy-and-paste code, which ends in a CRC16 field, this code stops after
    // the amount and has no checksum.
    var code = "00020126" + "syravex.example/pix/" + id + "5204000053039865406" + (package.Cents / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    // The image is a 21x21 grid of 4-pixel cells filled from bits of the code's hash. Unlike the
    // QR image of a real Pix charge, it has no finder patterns and no error correction, so no
    // reader can scan it back to the code.
    var order = new Order(owner, id, code, Png.Qr(SHA256.HashData(Encoding.UTF8.GetBytes(code))), package.Points, package.Cents);
    orders[id] = order; return Results.Json(order.View());
});
game.MapGet("/v1/pix/orders/{id}", (HttpContext c, string id) => orders.TryGetValue(id, out var o) && o.Owner == Owner(c) ? Results.Json(o.View()) : Fail(404, "Pedido nao encontrado."));
game.Map("/tunnel/{kind}", async (HttpContext c, string kind) =>
{
    if (kind != "login" && kind != "world" || !c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync(); var buffer = new byte[65536];
    while (true)
    {
        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); return; }
        await ws.SendAsync(buffer.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, CancellationToken.None);
    }
});
app.Run();

static byte[] Zip(Dictionary<string, byte[]> entries)
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        foreach (var e in entries.OrderBy(p => p.Key, StringComparer.Ordinal)) { using var s = zip.CreateEntry(e.Key).Open(); s.Write(e.Value); }
    return memory.ToArray();
}

record Order(string Owner, string Id, string Code, byte[] Png, int Points, int Cents)
{
    // Nothing in the stand-in marks an order paid: it stays pending and uncredited.
    public object View() => new { id = Id, status = "pending", credited = false, qr_code = Code, qr_png = Convert.ToBase64String(Png), points = Points, cents = Cents, refunded_cents = 0 };
}

static class Png
{
    public static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
    public static string Sha(byte[] b) => Hex(SHA256.HashData(b));
    /// <summary>A 512x512 tile whose pattern and colours depend on its level and index.</summary>
    public static byte[] Tile(int level, int index) => Encode(512, 512, (x, y) =>
    {
        if (((x >> (4 + index)) + (y >> (4 + index))) % 2 == 0) return ((byte)(60 * level), (byte)(40 + 50 * index), (byte)((x + y) / 8));
        return (200, (byte)(180 - 40 * level), (byte)(90 + 30 * index));
    });
    /// <summary>A small black-and-white square pattern drawn from the code's hash.</summary>
    public static byte[] Qr(byte[] hash) => Encode(84, 84, (x, y) => { int cx = x / 4, cy = y / 4, bit = cx * 21 + cy; var on = (hash[bit / 8 % hash.Length] >> (bit % 8) & 1) == 1; return on ? ((byte)0, (byte)0, (byte)0) : ((byte)255, (byte)255, (byte)255); });
    static byte[] Encode(int width, int height, Func<int, int, (byte R, byte G, byte B)> pixel)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++) { raw.WriteByte(0); for (var x = 0; x < width; x++) { var p = pixel(x, y); raw.WriteByte(p.R); raw.WriteByte(p.G); raw.WriteByte(p.B); } }
        var data = new MemoryStream(); using (var z = new ZLibStream(data, CompressionLevel.Optimal, true)) raw.WriteTo(z);
        var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13]; System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width); System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height); header[8] = 8; header[9] = 2;
        Chunk(png, "IHDR", header); Chunk(png, "IDAT", data.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }
    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); var n = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length); s.Write(n);
        s.Write(body); System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, Crc(body)); s.Write(n);
    }
    static uint Crc(byte[] bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in bytes) { c ^= b; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
        return ~c;
    }
}
