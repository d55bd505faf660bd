using System.IO;
using System.Text;
/// <summary>
/// The HD graphics switch, stored as {"enabled": bool} like MinimapOptions, and written for the
/// client to data/syravex_runtime/graphics.lua.
/// </summary>
internal static class GraphicsOptions {
 public static bool Load(string path) { return MinimapOptions.Load(path); }
 public static void Save(string path, bool enabled) { MinimapOptions.Save(path, enabled); }
 public static void PrepareClient(string root, bool enabled) {
  Directory.CreateDirectory(Path.Combine(root, "data", "syravex_runtime"));
  MinimapPack.Atomic(Core.SafePath(root, "data/syravex_runtime/graphics.lua"), new UTF8Encoding(false).GetBytes(enabled ? "return {enabled=true}\n" : "return {enabled=false}\n"));
 }
}
