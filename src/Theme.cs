/*
 * Holds a dark colour palette and text helpers. Font creates a new Segoe UI font on each call, so
 * the caller owns it and must dispose it. TextAt draws word-wrapped text with NoPrefix, so an
 * ampersand appears literally.
 */
using System.Drawing;
using System.Windows.Forms;
internal static class Theme { public static Font Font(float size,bool bold=false){return new Font("Segoe UI",size,(bold?FontStyle.Bold:FontStyle.Regular));} public static void TextAt(Graphics g,string text,Font font,Color color,Rectangle r,TextFormatFlags extra=TextFormatFlags.Default){TextRenderer.DrawText(g,text,font,r,color,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak|extra);} public static Color Bg=Color.FromArgb(15,19,24),Rail=Color.FromArgb(19,24,30),Card=Color.FromArgb(25,31,38),Line=Color.FromArgb(43,51,61),Text=Color.FromArgb(238,240,243),Muted=Color.FromArgb(147,159,174),Gold=Color.FromArgb(233,178,102);}
