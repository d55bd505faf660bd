/*
 * A --play argument makes the form start play by itself once it has been shown and ready returns
 * true. Without the flag, Install does nothing. With it, a QuickPlayRequest hooks Shown and
 * FormClosed and polls on a WinForms timer every 250 ms, calling start at most once.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
public static class QuickPlay {
 public static bool Requested() {
  foreach (string a in Environment.GetCommandLineArgs()) if (String.Equals(a, "--play", StringComparison.Ordinal)) return true;
  return false;
 }
 /// <summary>
 /// Passes --play along when it was given, so a process launched with these arguments also requests
 /// quick play.
 /// </summary>
 public static string UpdateArguments() { return Requested() ? "--updated --play" : "--updated"; }
 public static void Install(Form form, Func<bool> ready, Func<Task> start) {
  if (!Requested()) return;
  if (form == null || ready == null || start == null) throw new ArgumentNullException();
  new QuickPlayRequest(form, ready, start).Attach();
 }
}
public sealed class QuickPlayRequest {
 readonly Form form; readonly Func<bool> ready; readonly Func<Task> start; Timer timer; bool shown, disposed; int ticks;
 public QuickPlayRequest(Form form, Func<bool> ready, Func<Task> start) { this.form=form; this.ready=ready; this.start=start; }
 public void Attach() { form.Shown += OnShown; form.FormClosed += OnClosed; timer=new Timer(); timer.Interval=250; timer.Tick+=OnTick; timer.Start(); }
 void OnShown(object sender,EventArgs e) { shown=true; }
 void OnClosed(object sender,FormClosedEventArgs e) { Dispose(); }
 void OnTick(object sender,EventArgs e) {
  if (disposed) return; ticks++;
  // 480 ticks of 250 ms each give up after about 120 seconds.
  if (form.IsDisposed || ticks>=480) { Dispose(); return; }
  if (!shown || !ready()) return;
  // Dispose runs before start so that no later tick can call start again.
  Dispose(); start();
 }
 public void Dispose() {
  if (disposed) return; disposed=true;
  form.Shown-=OnShown; form.FormClosed-=OnClosed;
  if (timer != null) { timer.Stop(); timer.Tick-=OnTick; timer.Dispose(); timer=null; }
 }
}
