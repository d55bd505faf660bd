/*
 * Paints a flat bar: it clears to Theme.Line and fills a gold rectangle Value percent wide. Value
 * is clamped to 0–100, so at width 200 a value of 37 fills 74 pixels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
internal class PremiumProgress : Control { int value; public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); } } public PremiumProgress(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);} protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Theme.Line);using(SolidBrush b=new SolidBrush(Theme.Gold))e.Graphics.FillRectangle(b,0,0,Width*value/100f,Height);} }
