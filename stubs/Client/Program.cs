// Stand-in for the SYRAVEX game client. It reads the bridge's port and token from
// data/syravex_runtime/session.lua, prints the first line of graphics.lua and minimap.lua, then, for
// each line of its standard input, either POSTs the line as a form body to the launcher's bridge
// (for example "action=login&account=...&password=...") and prints the reply, or, for
// "tunnel login TEXT" / "tunnel world TEXT", sends TEXT through 127.0.0.1:7271 / 7272 and prints what
// comes back. Every line also goes to otclient.log. It exits at the end of its input.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

static class Program {
 static StreamWriter log;
 static void Say(string line) { Console.WriteLine(line); log.WriteLine(line); log.Flush(); }
 static string FirstLine(string path) { return File.Exists(path) ? File.ReadAllLines(path)[0] : "(ausente)"; }
 static void Main() {
  var runtime = Path.Combine("data", "syravex_runtime");
  using (log = new StreamWriter("otclient.log", true)) {
   var session = Regex.Match(File.ReadAllText(Path.Combine(runtime, "session.lua")), "port=(\\d+),token='([0-9a-f]{64})'");
   int port = int.Parse(session.Groups[1].Value); string token = session.Groups[2].Value;
   Say("graphics.lua: " + FirstLine(Path.Combine(runtime, "graphics.lua")));
   Say("minimap.lua: " + FirstLine(Path.Combine(runtime, "minimap.lua")));
   string line;
   while ((line = Console.ReadLine()) != null) {
    if (line.Trim().Length == 0) continue;
    var tunnel = Regex.Match(line, "^tunnel (login|world) (.+)$");
    try { Say(tunnel.Success ? "tunnel " + tunnel.Groups[1].Value + ": " + Tunnel(tunnel.Groups[1].Value == "login" ? 7271 : 7272, tunnel.Groups[2].Value) : "bridge: " + Post(port, token, line)); }
    catch (Exception ex) { Say("erro: " + ex.Message); }
   }
   Say("cliente encerrado");
  }
 }
 static string Post(int port, string token, string form) {
  using (var tcp = new TcpClient("127.0.0.1", port)) {
   var body = Encoding.UTF8.GetBytes(form);
   var head = Encoding.ASCII.GetBytes("POST /bridge HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nX-SYRAVEX-Bridge: " + token + "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + body.Length + "\r\n\r\n");
   var stream = tcp.GetStream(); stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
   var reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
   return reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4).Trim();
  }
 }
 static string Tunnel(int port, string text) {
  using (var tcp = new TcpClient("127.0.0.1", port)) {
   var sent = Encoding.UTF8.GetBytes(text); var stream = tcp.GetStream(); stream.ReadTimeout = 15000; stream.Write(sent, 0, sent.Length);
   var back = new byte[sent.Length]; int have = 0, n;
   while (have < back.Length && (n = stream.Read(back, have, back.Length - have)) > 0) have += n;
   return Encoding.UTF8.GetString(back, 0, have);
  }
 }
}
