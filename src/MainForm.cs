/*
 * Implements the launcher's main window, which updates, installs and starts the game client. On
 * first show it runs a self-update check and loads news at the same time. The play button runs
 * StartGame, which calls Install on a worker thread. Install fetches a signed manifest, rejects an
 * older sequence and validates the file catalog. It then reuses a matching release folder, builds
 * one incrementally from existing releases plus per-file downloads, or downloads and extracts the
 * full archive. After that it writes graphics and minimap options, starts a local bridge and
 * launches the client executable. The window also holds account registration, a settings dialog
 * and a news feed drawn as cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Borderless launcher form. The busy flag and the game process are shared by the play flow, the
/// quick-play hook, the registration timer and the closing handler, so all of them read the same
/// state.
/// </summary>
internal class MainForm : Form {
  public const string FacebookUrl = "https://www.facebook.com/syravex/";
  Label status = new Label();
  Label subtitle = new Label();
  Button play = new PremiumButton();
  PremiumProgress progress = new PremiumProgress();
  NotifyIcon tray;
  Bridge bridge;
  /// <summary>
  /// The client started by the last successful StartGame. It is null until then, and it decides
  /// whether closing the window hides to the tray instead of exiting.
  /// </summary>
  Process game;
  /// <summary>
  /// quit marks a real exit rather than hide-to-tray. busy is true while StartGame runs and blocks
  /// a second start, registration and quick play.
  /// </summary>
  bool quit, busy;
  /// <summary>
  /// Name of the current install phase, shown in the failure message and the error log. Install
  /// reassigns it from the worker thread as it moves between phases.
  /// </summary>
  string step = "Preparar pasta";
  bool hdEnabled, minimapHdEnabled;
  Button settings = new PremiumButton();
  Button register = new PremiumButton();
  Panel homePage;
  Panel newsPage;
  Panel newsList;
  Label newsState;
  Label clientMode;
  PremiumButton homeNav;
  PremiumButton newsNav;
  List<NewsEntry> newsItems = new List<NewsEntry>();
  Image keyArt;
  /// <summary>
  /// Keeps LoadNews from running twice at once when the reload button is clicked during a fetch.
  /// </summary>
  bool newsLoading;

  /// <summary>
  /// Win32 calls used by the title bar to hand a mouse drag to Windows, because the form has no
  /// system caption.
  /// </summary>
  [DllImport("user32.dll")] static extern bool ReleaseCapture();
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

  public MainForm() {
    // Options are read before BuildInterface so that UpdateClientMode, called during layout, shows
    // the stored graphics and minimap modes.
    hdEnabled = GraphicsOptions.Load(Path.Combine(Core.Home, "graphics-settings.json"));
    minimapHdEnabled = MinimapOptions.Load(Path.Combine(Core.Home, "minimap-settings.json"));
    BuildInterface();
    tray = new NotifyIcon { Icon = this.Icon, Text = "SYRAVEX Launcher", Visible = false };
    tray.DoubleClick += delegate { this.Show(); WindowState = FormWindowState.Normal; };
    var menu = new ContextMenuStrip();
    menu.Items.Add("Exibir", null, delegate { this.Show(); });
    menu.Items.Add("Sair", null, delegate { quit = true; Close(); });
    tray.ContextMenuStrip = menu;
    // Polls every 500 ms, because a client started outside the launcher raises no event. Account
    // creation stays disabled while a start is running or any client process exists.
    var registrationState = new System.Windows.Forms.Timer { Interval = 500 };
    registrationState.Tick += delegate { register.Enabled = !busy && !ClientOpen(); };
    registrationState.Start();
    FormClosed += delegate { registrationState.Dispose(); };
    // LoadNews is started without awaiting it, so the news fetch overlaps the self-update check.
    // It is awaited only after play is enabled. If SelfUpdate reports an update, the window sets
    // quit and closes without enabling play. Exceptions from the update check are ignored, and
    // play becomes available anyway.
    this.Shown += async delegate {
      var news = LoadNews();
      play.Enabled = false;
      status.Text = "Procurando atualizacao do launcher...";
      bool update = false;
      try {
        Directory.CreateDirectory(Core.Home);
        update = await Task.Run(() => SelfUpdate.Run(t => UpdateStatus(t, 0)));
      } catch { }
      if (update) { quit = true; Close(); return; }
      status.Text = "Pronto para jogar.";
      play.Enabled = true;
      await news;
    };
    // While the started client is still running and the user has not chosen the tray exit, closing
    // is cancelled and the window goes to the tray. Only a real close disposes the bridge and the
    // tray icon.
    FormClosing += (s, e) => {
      if (!quit && game != null && !game.HasExited) { e.Cancel = true; this.Hide(); tray.Visible = true; return; }
      if (bridge != null) bridge.Dispose();
      tray.Dispose();
    };
    // QuickPlay receives a readiness test and StartGame as its callback, so an external trigger
    // can start the game only when a manual click could.
    QuickPlay.Install(this, QuickPlayReady, StartGame);
  }
  /// <summary>
  /// Ready means no start in progress, a live window, and play enabled. Play is disabled during the
  /// self-update check and during StartGame.
  /// </summary>
  bool QuickPlayReady() => !busy && !this.IsDisposed && play.Enabled;
  void AddText(Control parent,string text,int x,int y,int width,int height,float size,FontStyle weight,Color color)
    => parent.Controls.Add(new Label(){Text=text,Location=new Point(x,y),Size=new Size(width,height),Font=new Font("Segoe UI",size,weight),ForeColor=color,BackColor=Color.Transparent});
  /// <summary>
  /// Primary buttons get a gold fill with no border and a darker gold hover. Secondary buttons get
  /// a dark fill with a one-pixel border. PremiumButton also gets its Primary flag so its own
  /// painting matches.
  /// </summary>
  void StyleButton(Button b,bool primary){if(b is PremiumButton)((PremiumButton)b).Primary=primary;b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=primary?0:1;b.FlatAppearance.BorderColor=Color.FromArgb(55,77,85);b.BackColor=primary?Color.FromArgb(239,191,112):Color.FromArgb(18,32,40);b.ForeColor=primary?Color.FromArgb(12,21,27):ForeColor;b.Font=new Font("Segoe UI",10,FontStyle.Bold);b.Cursor=Cursors.Hand;b.FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(255,213,144):Color.FromArgb(34,51,59);}
  void ShowSettings(){using(var dialog=new Form{Text="SYRAVEX | Configuracoes",ClientSize=new Size(500,350),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=this.BackColor,ForeColor=this.ForeColor}){
    var check=new CheckBox{Name="hdEnabled",Text="Ativar graficos HD (4x)",Checked=hdEnabled,Location=new Point(24,25),Size=new Size(390,30),Font=new Font("Segoe UI",12,FontStyle.Bold)};
    dialog.Controls.Add(check);var mapCheck=new CheckBox{Name="minimapHdEnabled",Text="Minimapa HD completo (opcional)",Checked=minimapHdEnabled,Location=new Point(24,155),Size=new Size(455,30),Font=new Font("Segoe UI",12,FontStyle.Bold)};dialog.Controls.Add(mapCheck);
    dialog.Controls.Add(new Label{Name="minimapHdInfo",Text="Baixa cerca de 1,6 GB e prepara o mapa inteiro antes de jogar.\nReserve cerca de 4 GB livres para a preparacao inicial.\nDesmarcado: minimapa classico, sem baixar o pacote HD.\nEsta opcao e independente dos graficos HD acima.",Location=new Point(24,194),Size=new Size(455,90),Font=new Font("Segoe UI",10)});
    dialog.Controls.Add(new Label{Text="Texturas HD disponiveis e suavizacao dos demais sprites.\nDesmarque para usar o modo normal.\nA mudanca vale na proxima abertura do cliente.",Location=new Point(24,72),Size=new Size(390,75),Font=new Font("Segoe UI",10)});
    var save=new Button{Text="Salvar",Location=new Point(245,300),Size=new Size(105,36)};StyleButton(save,true);
    // Graphics are saved and applied before the minimap. If the minimap save throws, the graphics
    // change is already stored and in memory, the error is shown, and the dialog stays open.
    save.Click+=delegate{try{GraphicsOptions.Save(Path.Combine(Core.Home,"graphics-settings.json"),check.Checked);this.hdEnabled=check.Checked;MinimapOptions.Save(Path.Combine(Core.Home,"minimap-settings.json"),mapCheck.Checked);this.minimapHdEnabled=mapCheck.Checked;dialog.DialogResult=DialogResult.OK;dialog.Close();}catch(Exception ex){MessageBox.Show(dialog,"Nao foi possivel salvar: "+ex.Message,"Configuracoes");}};
    dialog.Controls.Add(save);var cancel=new Button{Text="Cancelar",Location=new Point(365,300),Size=new Size(110,36),DialogResult=DialogResult.Cancel};StyleButton(cancel,false);dialog.Controls.Add(cancel);dialog.CancelButton=cancel;dialog.AcceptButton=save;
    dialog.ShowDialog(this);}}
  void ShowAccountSuccess(Form owner,string message){using(var dialog=new Form{Name="accountSuccess",Text="SYRAVEX | Conta criada",ClientSize=new Size(430,190),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Color.FromArgb(12,21,27),ForeColor=Color.FromArgb(244,240,227)}){
    dialog.Controls.Add(new Panel{Dock=DockStyle.Top,Height=3,BackColor=Color.FromArgb(239,191,112)});dialog.Controls.Add(new Label{Text="CONTA CRIADA",Location=new Point(24,24),Size=new Size(380,26),ForeColor=Color.FromArgb(126,224,158),Font=new Font("Segoe UI",13,FontStyle.Bold)});dialog.Controls.Add(new Label{Text=message,Location=new Point(24,66),Size=new Size(380,54),ForeColor=Color.FromArgb(126,224,158),Font=new Font("Segoe UI",10)});
    var ok=new Button{Text="Continuar",Location=new Point(230,134),Size=new Size(176,36),DialogResult=DialogResult.OK};StyleButton(ok,true);dialog.Controls.Add(ok);dialog.AcceptButton=ok;dialog.CancelButton=ok;dialog.ShowDialog(owner);}}

  /// <summary>
  /// A client counts as open if a process with either executable name exists, whether or not this
  /// launcher started it.
  /// </summary>
  bool ClientOpen() { return Process.GetProcessesByName("SYRAVEX").Any() || Process.GetProcessesByName("otclient").Any(); }

  void ShowRegistration() {
    // Account creation is refused while a start is running or a client process exists. The submit
    // handler checks the process list again before sending.
    if (busy || ClientOpen()) { MessageBox.Show(this,"Feche o cliente para criar uma conta pelo launcher.","Criar conta"); return; }
    using(var dialog = new Form { Text="SYRAVEX | Criar conta", ClientSize=new Size(480,520), StartPosition=FormStartPosition.CenterParent,
      FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false, MinimizeBox=false, BackColor=this.BackColor, ForeColor=this.ForeColor }) {
      dialog.Controls.Add(new Label { Text="Crie sua conta e seu primeiro ninja.\nPersonagens adicionais sao criados dentro do cliente.", Location=new Point(24,18), Size=new Size(430,44), Font=new Font("Segoe UI",10) });
      string[] labels={"Conta (3 a 16 letras, numeros ou _)","E-mail","Senha (12 a 32 caracteres, letras e numeros)","Confirmar senha","Nome do primeiro personagem (3 a 20 letras)"};
      string[] names={"account","email","password","confirm","character"};
      var boxes=new TextBox[5];
      // MaxLength per box: account 16, e-mail 254, password and confirmation 32, character 20.
      // With i=1 the ternary chain ends at 254. The fields at index 2 and 3 mask their text.
      for(int i=0;i<5;i++){dialog.Controls.Add(new Label{Text=labels[i],Location=new Point(24,72+i*65),Size=new Size(430,20)});boxes[i]=new TextBox{Name=names[i],Location=new Point(24,94+i*65),Size=new Size(430,26),MaxLength=i==0?16:i==4?20:i>=2?32:254,UseSystemPasswordChar=i==2||i==3};dialog.Controls.Add(boxes[i]);}
      var feedback=new Label{Name="registrationStatus",Location=new Point(24,402),Size=new Size(430,45),ForeColor=Color.FromArgb(244,177,164)};dialog.Controls.Add(feedback);
      var submit=new Button{Name="registerSubmit",Text="Criar conta",Location=new Point(24,463),Size=new Size(210,36)};StyleButton(submit,true);dialog.Controls.Add(submit);
      var close=new Button{Text="Cancelar",Location=new Point(250,463),Size=new Size(204,36),DialogResult=DialogResult.Cancel};StyleButton(close,false);dialog.Controls.Add(close);dialog.CancelButton=close;dialog.AcceptButton=submit;
      submit.Click+=async delegate{ if(ClientOpen()){feedback.Text="Feche o cliente antes de criar a conta.";return;}
        // The account is trimmed and lower-cased and the character name is trimmed. The password
        // is sent exactly as typed, and vocation is always "0".
        var data=new Dictionary<string,string>{{"action","register"},{"account",boxes[0].Text.Trim().ToLowerInvariant()},{"email",boxes[1].Text.Trim()},
        {"password",boxes[2].Text},{"character",boxes[4].Text.Trim()},{"vocation","0"}};
        // Checks run in this order: confirmation match, then account and character patterns, then
        // password, so only the first problem is reported.
        if(boxes[2].Text!=boxes[3].Text){feedback.Text="As senhas nao conferem.";return;}
        // Account: a lowercase letter followed by 2–15 letters, digits or underscores, so 3–16
        // characters. Character: a letter followed by 2–19 letters, spaces or hyphens, so 3–20.
        // "a_1" passes and "1ab" fails.
        if(!Regex.IsMatch(data["account"],"^[a-z][a-z0-9_]{2,15}$")||!Regex.IsMatch(data["character"],"^[A-Za-z][A-Za-z -]{2,19}$")){feedback.Text="Confira a conta e o nome do personagem.";return;}
        // Password must be 12–32 printable ASCII characters, including spaces, with at least one
        // letter and one digit. "abcdefghijkl" fails because it has no digit.
        if(!Regex.IsMatch(data["password"],"^[\\x20-\\x7e]{12,32}$")||!Regex.IsMatch(data["password"],"[A-Za-z]")||!Regex.IsMatch(data["password"],"[0-9]")){feedback.Text="Senha: 12 a 32 caracteres, com letras e numeros.";return;}
        // Both buttons are locked while the request runs. The finally block re-enables them on
        // every path, including after the dialog has closed.
        submit.Enabled=false;close.Enabled=false;feedback.Text="Criando conta. Aguarde...";try{
          // A separate Bridge is rooted at the launcher home and disposed after this one call. It
          // is independent of the field used for a running client.
          using(var service=new Bridge(Core.Home)){
          Dictionary<string,string> response=await Task.Run(()=>service.RegisterFromLauncher(data));
          feedback.ForeColor=response["ok"]=="1"?Color.FromArgb(126,224,158):Color.FromArgb(244,177,164);feedback.Text=response["message"];
          // On success both password boxes are cleared before the confirmation dialog, and then
          // the registration dialog closes.
          if(response["ok"]=="1"){boxes[2].Clear();boxes[3].Clear();ShowAccountSuccess(dialog,response["message"]);dialog.Close();}
          }
        }catch{feedback.Text="Nao foi possivel concluir. Verifique sua conexao e tente novamente.";}finally{submit.Enabled=true;close.Enabled=true;}
      };
      dialog.ShowDialog(this);}}
  /// <summary>
  /// The path is appended to a fixed site base and opened with the shell's default browser.
  /// </summary>
  void OpenSite(string path)=>Process.Start(new ProcessStartInfo("https://syravex.example"+path){UseShellExecute=true});
  /// <summary>
  /// Callable from worker threads: the update is queued to the UI thread with BeginInvoke, and the
  /// percent is clamped to 0–100, so 120 shows as 100 and -5 as 0.
  /// </summary>
  void UpdateStatus(string text,int value){if(!IsDisposed)BeginInvoke(new Action(delegate{status.Text=text;progress.Value=Math.Max(0,Math.Min(100,value));}));}
  async Task StartGame(){
    // && binds tighter than ||, so this reads (our process is still running) or (any client
    // process exists).
    if(busy)return;if(game!=null&&!game.HasExited||ClientOpen()){MessageBox.Show("O cliente ja esta aberto.");return;}
    busy=true;play.Enabled=false;settings.Enabled=false;
    try{
      // Each step assignment names the phase that the catch block reports if the next call throws.
      step="Preparar pasta";Core.PrivateDirectory(Core.Home);
      string root=await Task.Run(()=>Install());
      step="Aplicar configuracao grafica";GraphicsOptions.PrepareClient(root,hdEnabled);
      // This reads latest-manifest.json, which Install has just written for the release it
      // returned, so the minimap step uses the same manifest as the installed files.
      step="Preparar minimapa";var mapManifest=Core.VerifyManifest(File.ReadAllText(Path.Combine(Core.Home,"latest-manifest.json")),true);await Task.Run(()=>MinimapPack.Prepare(Core.Home,root,mapManifest,minimapHdEnabled,UpdateStatus));
      // Any bridge from an earlier session is disposed before a new one is started on the release
      // root.
      step="Iniciar conexao local";if(bridge!=null)bridge.Dispose();bridge=new Bridge(root);bridge.Start();
      // The bridge is copied into a local so the Exited handler disposes the bridge of this
      // client, not one created by a later start.
      step="Abrir cliente";game=Process.Start(new ProcessStartInfo(Path.Combine(root,"SYRAVEX.exe")){WorkingDirectory=root,UseShellExecute=true});game.EnableRaisingEvents=true;var runningBridge=bridge;game.Exited+=delegate{runningBridge.Dispose();UpdateStatus("Cliente encerrado. Pronto para jogar.",100);};
      status.Text="Cliente aberto. Entre com sua conta. Crie personagens na lista do cliente.";tray.Visible=true;
    }catch(Exception ex){
      // The message and log show the phase plus the exception type and text. The log is
      // overwritten on every failure, and a failure to write it is ignored.
      status.Text="Falha em: "+step;string detail=step+"\r\n"+ex.GetType().Name+": "+ex.Message;string log=Path.Combine(Core.Home,"launcher-error.txt");
      try{Directory.CreateDirectory(Core.Home);File.WriteAllText(log,DateTime.UtcNow.ToString("u")+"\r\n"+detail);}catch{}
      MessageBox.Show("Nao foi possivel iniciar.\r\n\r\n"+detail+"\r\n\r\nEnvie uma foto desta mensagem para o suporte.","SYRAVEX 0.15.7");
    }finally{busy=false;play.Enabled=true;settings.Enabled=true;}
  }
  /// <summary>
  /// Runs on a worker thread and returns the release folder to launch. The manifest is verified
  /// before any file work. latest-manifest.json is written only after a release has been confirmed
  /// or built, so it always describes the folder returned.
  /// </summary>
  string Install(){
    step="Baixar manifesto";UpdateStatus("Verificando atualizacao assinada...",5);string text=Core.FetchManifestWithStatus(t=>UpdateStatus(t,5));step="Verificar assinatura";var manifest=ManifestTrust.Accept(text,true);
    // Protects against rollback: if a previously accepted manifest exists, a new one with a lower
    // sequence is refused. An equal sequence passes.
    string latest=Path.Combine(Core.Home,"latest-manifest.json");if(File.Exists(latest)){var current=Core.VerifyManifest(File.ReadAllText(latest),false);if(Core.Number(manifest,"sequence")<Core.Number(current,"sequence"))throw new InvalidDataException("Atualizacao antiga recusada.");}
    step="Validar arquivos";
    // The catalog is checked before anything is downloaded. It must hold 1 to 16384 entries, and
    // paths must be unique ignoring case. Each sha256 must be 64 lowercase hex characters and each
    // size must be from 0 to 512 MiB. The sizes must add up exactly to expanded_size, and
    // SYRAVEX.exe must be present. SafePath is called only for its check; its result is
    // discarded.
    var files=((IEnumerable)manifest["files"]).Cast<object>().Select(v=>(Dictionary<string,object>)v).ToList();if(files.Count<1||files.Count>16384)throw new InvalidDataException("A atualizacao deve conter entre 1 e 16384 arquivos. O catalogo recebido excede o limite permitido. Atualize o launcher pelo site oficial.");var allowed=new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);long expanded=0;foreach(var item in files){string rel=Core.Text(item,"path");Core.SafePath(Core.Home,rel);if(allowed.ContainsKey(rel)||!Regex.IsMatch(Core.Text(item,"sha256"),"^[0-9a-f]{64}$")||Core.Number(item,"size")<0||Core.Number(item,"size")>512L*1024*1024)throw new InvalidDataException();allowed.Add(rel,item);expanded+=Core.Number(item,"size");}if(expanded!=Core.Number(manifest,"expanded_size")||!allowed.ContainsKey("SYRAVEX.exe"))throw new InvalidDataException();
    // The folder name combines version and the first 16 hex digits of the archive hash, so a
    // re-signed archive with the same version gets its own folder.
    string destination=Path.Combine(Core.Home,"releases",Core.Text(manifest,"version")+"-"+Core.Text(manifest,"archive_sha256").Substring(0,16));
    // If that folder already matches the catalog exactly, nothing is downloaded. Only the manifest
    // record is refreshed.
    if(Valid(destination,allowed)){File.WriteAllText(latest,text);UpdateStatus("Cliente atualizado. Abrindo...",100);return destination;}
    // The incremental path comes second. An existing folder at the target name is renamed aside
    // with a random suffix rather than deleted, and CleanReleases later decides which folders to
    // remove.
    string incremental=Incremental(manifest,allowed);if(incremental!=null){Directory.CreateDirectory(Path.GetDirectoryName(destination));if(Directory.Exists(destination)){string old=destination+"-old-"+Guid.NewGuid().ToString("N");Directory.Move(destination,old);}Directory.Move(incremental,destination);File.WriteAllText(latest,text);CleanReleases(destination);UpdateStatus("Cliente atualizado. Abrindo...",100);return destination;}
    // Stage folder and archive get unique names under the launcher home. The finally block deletes
    // both. After a successful move the stage path no longer exists, so only the archive is
    // removed.
    string stage=Path.Combine(Core.Home,"stage-"+Guid.NewGuid().ToString("N"));string archive=stage+".zip";Directory.CreateDirectory(stage);
    try{
      // Redirects are turned off, so the response must come from the URL that Core.Remote returns.
      step="Baixar cliente";Uri remote=Core.Remote(Core.Text(manifest,"archive_url"));
      UpdateStatus("Baixando cliente...",10);
      using(var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false})){http.Timeout=TimeSpan.FromMinutes(20);using(var response=http.GetAsync(remote,HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()){response.EnsureSuccessStatusCode();using(var source=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())using(var target=File.Create(archive)){
        // Reads in 64 KiB chunks and aborts as soon as the bytes exceed the signed archive size.
        // Progress goes from 10 to 75. With a 200 MB archive and 100 MB read, it is 10 + 6500/200
        // = 42. A short download is rejected after the loop.
        byte[] buf=new byte[64*1024];long total=0;int n;while((n=source.Read(buf,0,buf.Length))>0){total+=n;if(total>Core.Number(manifest,"archive_size"))throw new InvalidDataException();target.Write(buf,0,n);UpdateStatus("Baixando cliente... "+(total/1024/1024)+" MB",10+(int)(total*65/Core.Number(manifest,"archive_size")));}if(total!=Core.Number(manifest,"archive_size"))throw new InvalidDataException();
      }}}
      // The whole archive is hashed before any entry is extracted.
      step="Conferir e extrair cliente";if(Core.HashFile(archive)!=Core.Text(manifest,"archive_sha256"))throw new InvalidDataException("Arquivo corrompido.");
      UpdateStatus("Verificando os arquivos...",80);
      // Each entry must be in the catalog, appear once ignoring case, have its catalog size, and
      // not carry symbolic-link mode bits in the upper attribute word. The running total cannot
      // pass expanded_size, and each extracted file is rehashed. At the end, every catalog path
      // must have appeared.
      var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long extracted=0;using(var zip=ZipFile.OpenRead(archive)){foreach(var entry in zip.Entries){string rel=entry.FullName;Dictionary<string,object> item;if(!allowed.TryGetValue(rel,out item)||!seen.Add(rel)||entry.Length!=Core.Number(item,"size")||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException();extracted+=entry.Length;if(extracted>expanded)throw new InvalidDataException();string output=Core.SafePath(stage,rel);Directory.CreateDirectory(Path.GetDirectoryName(output));entry.ExtractToFile(output);if(Core.HashFile(output)!=Core.Text(item,"sha256"))throw new InvalidDataException();}}if(seen.Count!=allowed.Count||extracted!=expanded)throw new InvalidDataException();
      // The verified stage replaces the target folder in the same order as the incremental path:
      // any old folder is moved aside, the stage is moved in, and then the manifest is recorded.
      Directory.CreateDirectory(Path.GetDirectoryName(destination));if(Directory.Exists(destination)){string old=destination+"-old-"+Guid.NewGuid().ToString("N");Directory.Move(destination,old);}Directory.Move(stage,destination);File.WriteAllText(latest,text);CleanReleases(destination);UpdateStatus("Cliente verificado. Abrindo...",100);return destination;
    }finally{if(File.Exists(archive))File.Delete(archive);if(Directory.Exists(stage))Directory.Delete(stage,true);}
  }
  /// <summary>
  /// Returns a fully built and hashed stage folder, or null to make Install fall back to the full
  /// archive. An empty file_store means per-file downloads are not offered.
  /// </summary>
  string Incremental(Dictionary<string,object> manifest,Dictionary<string,Dictionary<string,object>> allowed){
    string files=Core.Text(manifest,"file_store");if(files=="")return null;
    string stage=Path.Combine(Core.Home,"stage-"+Guid.NewGuid().ToString("N"));
    try{
      // Indexes reusable files from every release folder. A file counts for a hash when its
      // catalog path exists with the catalog size, and the first folder found wins. The hash is
      // checked only after copying.
      step="Atualizar arquivos";var known=new Dictionary<string,string>();string releases=Path.Combine(Core.Home,"releases");if(Directory.Exists(releases))foreach(var dir in Directory.GetDirectories(releases))foreach(var item in allowed){string p=Path.Combine(dir,item.Key.Replace('/',Path.DirectorySeparatorChar));string hash=Core.Text(item.Value,"sha256");if(!known.ContainsKey(hash)&&File.Exists(p)&&new FileInfo(p).Length==Core.Number(item.Value,"size"))known[hash]=p;}
      var missing=allowed.Where(f=>!known.ContainsKey(Core.Text(f.Value,"sha256"))).ToList();var need=missing.Sum(f=>Core.Number(f.Value,"size"));long before=0;
      // If the bytes still missing exceed half the archive size, null is returned so the archive
      // is used. With a 400 MB archive and 250 MB missing, 250 > 200 and the full download is
      // chosen.
      if(need>Core.Number(manifest,"archive_size")/2)return null;Directory.CreateDirectory(stage);int done=0;
      foreach(var item in allowed){
        string hash=Core.Text(item.Value,"sha256");string output=Core.SafePath(stage,item.Key);Directory.CreateDirectory(Path.GetDirectoryName(output));string source;
        // A copied file whose hash does not match is deleted and falls through to a download of
        // that hash.
        if(known.TryGetValue(hash,out source)){File.Copy(source,output);if(Core.HashFile(output)!=hash){File.Delete(output);source=null;}}else source=null;
        // Each missing file is fetched by its hash under file_store and must match that hash.
        // Progress runs from 10 to 90 over need bytes, and Math.Max keeps the divisor at least 1
        // when nothing is missing.
        if(source==null){long size=Core.Number(item.Value,"size");Core.Download(Core.Remote(files+hash),output,size,t=>UpdateStatus("Baixando so o que mudou... "+((before+t)/1024)+" KB",10+(int)((before+t)*80/Math.Max(1,need))));before+=size;if(Core.HashFile(output)!=hash)throw new InvalidDataException();}
        // Every 200 files a progress line is posted, so large catalogs still show movement while
        // files are only being copied.
        if((++done)%200==0)UpdateStatus("Conferindo arquivos... "+done+"/"+allowed.Count,10+(int)(before*80/Math.Max(1,need)));
      }
      return stage;
    }catch(Exception ex){try{File.WriteAllText(Path.Combine(Core.Home,"launcher-incremental-error.txt"),DateTime.UtcNow.ToString("u")+"\r\n"+ex.GetType().Name+": "+ex.Message);}catch{}try{if(Directory.Exists(stage))Directory.Delete(stage,true);}catch{}return null;}
  }
  /// <summary>
  /// Keeps the given folder and the most recently written other folder under releases, and deletes
  /// the rest. Errors on any folder or on the listing are ignored.
  /// </summary>
  void CleanReleases(string keep){try{foreach(var d in new DirectoryInfo(Path.GetDirectoryName(keep)).GetDirectories().Where(d=>!string.Equals(d.FullName,Path.GetFullPath(keep),StringComparison.OrdinalIgnoreCase)).OrderByDescending(d=>d.LastWriteTimeUtc).Skip(1)){try{d.Delete(true);}catch{}}}catch{}}
  /// <summary>
  /// A release counts as valid only if every catalog file matches its size and hash. No other files
  /// may exist except the client logs, the bridge's error log, the runtime session, graphics and
  /// minimap files, and pix-*.png images with a 36-character name. Any other extra file forces a
  /// reinstall.
  /// </summary>
  bool Valid(string root,Dictionary<string,Dictionary<string,object>> files){if(!Directory.Exists(root))return false;foreach(var item in files){string p=Core.SafePath(root,item.Key);if(!File.Exists(p)||new FileInfo(p).Length!=Core.Number(item.Value,"size")||Core.HashFile(p)!=Core.Text(item.Value,"sha256"))return false;}foreach(var file in Directory.GetFiles(root,"*",SearchOption.AllDirectories)){string rel=file.Substring(root.Length+1).Replace('\\','/');if(!files.ContainsKey(rel)&&rel!="otclient.log"&&rel!="crashreport.log"&&rel!="bridge-error.txt"&&rel!="data/syravex_runtime/session.lua"&&rel!="data/syravex_runtime/graphics.lua"&&rel!="data/syravex_runtime/minimap.lua"&&!Regex.IsMatch(rel,"^data/syravex_runtime/pix-[0-9a-f-]{36}\\.png$"))return false;}return true;}

  /// <summary>
  /// Shrinks the form to fit the working area but never enlarges it. A 1100×736 form on a 1024×700
  /// area gives min(0.931, 0.951), about 0.93.
  /// </summary>
  protected override void OnLoad(EventArgs e){float factor=Math.Min(1,Math.Min((float)Screen.FromControl(this).WorkingArea.Width/Width,(float)Screen.FromControl(this).WorkingArea.Height/Height));
    if(factor<1)Scale(new SizeF(factor,factor));base.OnLoad(e);}
  /// <summary>
  /// Lays out a fixed 1100×736 design: a navigation rail, a draggable title bar, home and news
  /// pages sharing one rectangle, and a bottom play area. Embedded news is rendered before any
  /// network fetch.
  /// </summary>
  void BuildInterface(){
    Text="SYRAVEX | O caminho shinobi";try{Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);}catch{}
    ClientSize=new Size(1100,736);BackColor=Theme.Bg;ForeColor=Theme.Text;Font=Theme.Font(10);FormBorderStyle=FormBorderStyle.None;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
    AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96,96);DoubleBuffered=true;Padding=new Padding(1);
    // The resource image is copied into a new Bitmap because Image.FromStream needs its stream to
    // stay open, and the stream is disposed here.
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SYRAVEX.Art")) if(stream!=null)using(var loaded=Image.FromStream(stream))keyArt=new Bitmap(loaded);
    var rail=new Panel{Name="navigation",Bounds=new Rectangle(1,1,208,734),BackColor=Theme.Rail}; Controls.Add(rail);
    LabelAt(rail,"SYRAVEX",24,30,160,46,30,Theme.Text,true);LabelAt(rail,"O CAMINHO SHINOBI",26,81,165,20,8,Theme.Gold,true);LabelAt(rail,"EXPLORAR",26,142,150,18,8,Theme.Muted,true);
    homeNav=Nav(rail,"Início","⌂",174,"homeTab");homeNav.Click+=delegate{SelectPage(false);};
    newsNav=Nav(rail,"Atualizações","≡",226,"newsTab");newsNav.Click+=delegate{SelectPage(true);};
    var guide=Nav(rail,"Wiki do jogo","◇",278,"wikiLink");guide.Click+=delegate{OpenSite("/wiki.html");};
    LabelAt(rail,"SUA JORNADA",26,364,150,18,8,Theme.Muted,true);
    register.Text="Criar conta";register.Name="createAccount";register.Bounds=new Rectangle(18,396,172,44);StyleButton(register,false);register.Click+=delegate{ShowRegistration();};rail.Controls.Add(register);
    // The mode label is refreshed after the dialog whether it was saved or cancelled. After a
    // cancel it simply shows the unchanged values.
    settings.Text="Configurações";settings.Name="settings";settings.Bounds=new Rectangle(18,448,172,44);StyleButton(settings,false);settings.Click+=delegate{ShowSettings();UpdateClientMode();};rail.Controls.Add(settings);
    var facebook=new FacebookButton{Text="Facebook  ↗",Symbol=" ",Name="facebookLink",AccessibleName="Facebook oficial do SYRAVEX",
      Bounds=new Rectangle(18,610,172,46),BackColor=Theme.Rail,ForeColor=Theme.Text};
    facebook.Click+=delegate{OpenExternal(FacebookUrl);}; rail.Controls.Add(facebook);
    LabelAt(rail,"LAUNCHER 0.15.7",26,688,160,20,8,Theme.Muted,false);
    var title=new Panel{Name="titlebar",Bounds=new Rectangle(210,1,889,58),BackColor=Theme.Bg}; Controls.Add(title);
    // Sends the non-client left-button-down message with the caption hit-test code, so Windows
    // moves the borderless window as if its title bar were dragged.
    title.MouseDown+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,(IntPtr)2,IntPtr.Zero);}};
    LabelAt(title,"SYRAVEX  /  CENTRAL DO JOGADOR",30,22,490,22,9,Theme.Muted,true);
    var min=new PremiumButton{Text="—",AccessibleName="Minimizar",Bounds=new Rectangle(789,10,40,34),BackColor=Theme.Bg,ForeColor=Theme.Muted};min.Click+=delegate{WindowState=FormWindowState.Minimized;};title.Controls.Add(min);
    var close=new PremiumButton{Text="×",AccessibleName="Fechar",Bounds=new Rectangle(835,10,40,34),BackColor=Theme.Bg,ForeColor=Theme.Muted};close.Click+=delegate{Close();};title.Controls.Add(close);

    homePage=new Panel{Name="homePage",Bounds=new Rectangle(240,78,830,526),BackColor=Theme.Bg};Controls.Add(homePage);
    var hero=new HeroPanel{Art=keyArt,Name="hero",Bounds=new Rectangle(0,0,830,320)}; homePage.Controls.Add(hero);
    LabelAt(hero,"UM MUNDO. SEU CAMINHO.",28,30,350,24,9,Theme.Gold,true);LabelAt(hero,"Escreva sua\nprópria história.",26,76,450,116,32,Theme.Text,true);
    LabelAt(hero,"A essência do Narutibia clássico.\nUma nova jornada no universo SYRAVEX.",30,206,430,52,11,Color.FromArgb(197,211,221));
    var guideHero=new PremiumButton{Name="guideLink",Text="Explore o universo  →",Bounds=new Rectangle(30,270,220,34),BackColor=Color.FromArgb(25,35,45),ForeColor=Theme.Text};guideHero.Click+=delegate{OpenSite("/wiki.html#Primeiros%20passos");};hero.Controls.Add(guideHero);
    LabelAt(homePage,"EM DESTAQUE",0,346,400,22,9,Theme.Muted,true);
    var featureAll=new PremiumButton{Text="Todas as novidades  →",Bounds=new Rectangle(615,338,215,36),BackColor=Theme.Bg,ForeColor=Theme.Gold};featureAll.Click+=delegate{SelectPage(true);};homePage.Controls.Add(featureAll);
    newsPage=new Panel{Name="newsPage",Bounds=homePage.Bounds,BackColor=Theme.Bg,Visible=false};Controls.Add(newsPage);
    LabelAt(newsPage,"ATUALIZAÇÕES & NOVIDADES",0,0,620,24,9,Theme.Gold,true);LabelAt(newsPage,"O que está acontecendo no SYRAVEX",-2,34,820,46,25,Theme.Text,true);
    newsState=LabelAt(newsPage,"Últimas novidades do jogo e da comunidade.",0,92,650,32,10,Theme.Muted,false);
    var reload=new PremiumButton{Text="Recarregar  ↻",Name="reloadNews",Bounds=new Rectangle(676,87,154,34),BackColor=Theme.Bg,ForeColor=Theme.Text};reload.Click+=async delegate{await LoadNews();};newsPage.Controls.Add(reload);
    newsList=new Panel{Name="newsList",Bounds=new Rectangle(0,138,830,388),BackColor=Theme.Bg,AutoScroll=true};newsPage.Controls.Add(newsList);

    var actionArea=new Panel{Name="playArea",Bounds=new Rectangle(240,624,830,88),BackColor=Theme.Bg};Controls.Add(actionArea);
    progress.Name="downloadProgress";progress.Bounds=new Rectangle(0,0,830,3);actionArea.Controls.Add(progress);
    clientMode=LabelAt(actionArea,"",0,20,520,20,8,Theme.Gold,true);UpdateClientMode();
    status.Name="status";status.Text="Pronto para sua próxima jornada.";status.Bounds=new Rectangle(0,45,520,38);status.ForeColor=Theme.Muted;status.Font=Theme.Font(10);actionArea.Controls.Add(status);
    play.Text="ATUALIZAR E JOGAR   →";play.Name="play";play.Bounds=new Rectangle(552,22,278,58);StyleButton(play,true);play.Click+=async delegate{await StartGame();};actionArea.Controls.Add(play);

    // Embedded news gives the pages content before LoadNews replaces newsItems. A missing or
    // unreadable resource leaves the list empty.
    try{using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SYRAVEX.News"))if(stream!=null)newsItems=NewsFeed.Parse(new StreamReader(stream).ReadToEnd());}catch{}
    RenderNews();SelectPage(false);
    Paint+=delegate(object s,PaintEventArgs e){using(var pen=new Pen(Theme.Line))e.Graphics.DrawRectangle(pen,0,0,ClientSize.Width-1,ClientSize.Height-1);};
    FormClosed+=delegate{if(keyArt!=null)keyArt.Dispose();};
  }
  /// <summary>
  /// UseMnemonic is off so that '&amp;' in titles shows literally instead of underlining the next
  /// letter.
  /// </summary>
  Label LabelAt(Control parent,string text,int x,int y,int w,int h,float size,Color color,bool bold=false){var l=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),Font=Theme.Font(size,bold),AutoEllipsis=true,UseMnemonic=false,ForeColor=color,BackColor=Color.Transparent};parent.Controls.Add(l);return l;}
  PremiumButton Nav(Control parent,string text,string symbol,int y,string name){var b=new PremiumButton{Text=text,Symbol=symbol,Name=name,Bounds=new Rectangle(18,y,172,44),BackColor=Theme.Rail,ForeColor=Theme.Muted};parent.Controls.Add(b);return b;}
  /// <summary>
  /// Both nav buttons are invalidated because their Selected look is drawn by the button itself.
  /// </summary>
  void SelectPage(bool news){homePage.Visible=!news;newsPage.Visible=news;homeNav.Selected=!news;newsNav.Selected=news;homeNav.Invalidate();newsNav.Invalidate();}
  /// <summary>
  /// The null check covers calls made before clientMode is created.
  /// </summary>
  void UpdateClientMode(){if(clientMode!=null)clientMode.Text="GRÁFICOS "+(hdEnabled?"HD 4×":"NORMAL")+"    /    MINIMAPA "+(minimapHdEnabled?"HD COMPLETO":"CLASSICO");}
  /// <summary>
  /// Opens only the fixed social page constant. Any other URL throws.
  /// </summary>
  void OpenExternal(string url){if(url!=FacebookUrl)throw new InvalidDataException();Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
  /// <summary>
  /// The IsDisposed check after the await stops controls from being touched if the window closed
  /// during the fetch. Failures keep the current list and only change the state text.
  /// </summary>
  async Task LoadNews(){if(newsLoading)return;newsLoading=true;try{NewsResult result=await NewsFeed.FetchAsync();if(IsDisposed)return;newsItems=result.Items;newsState.Text=result.Message;RenderNews();}catch{if(!IsDisposed)newsState.Text="Não foi possível atualizar as novidades agora.";}finally{newsLoading=false;}}
  /// <summary>
  /// Cards are built in 830-pixel design units and scaled by the page's actual width ratio, which
  /// OnLoad may have reduced. Old featured cards and list cards are removed and disposed before
  /// rebuilding.
  /// </summary>
  void RenderNews(){float factor=homePage.Width/830f;newsList.AutoScrollPosition=Point.Empty;foreach(var old in homePage.Controls.Cast<Control>().Where(c=>c.Name=="featuredNews").ToArray()){homePage.Controls.Remove(old);old.Dispose();}foreach(var old in newsList.Controls.Cast<Control>().ToArray()){newsList.Controls.Remove(old);old.Dispose();}
    // Up to two featured cards, at x 0 and 425. Each one's button switches to the news page rather
    // than opening a link.
    for(int i=0;i<Math.Min(2,newsItems.Count);i++){var item=newsItems[i];var card=new Panel{Name="featuredNews",Bounds=new Rectangle(i*425,386,405,128),BackColor=Theme.Card};homePage.Controls.Add(card);LabelAt(card,item.Category.ToUpperInvariant(),18,14,365,18,8,Theme.Gold,true);LabelAt(card,item.Title,18,38,365,46,12,Theme.Text,true);var b=new PremiumButton{Text="Saiba mais  →",Bounds=new Rectangle(10,88,385,32),BackColor=Theme.Card,ForeColor=Theme.Muted};b.Click+=delegate{SelectPage(true);};card.Controls.Add(b);if(Math.Abs(factor-1)>0.001f)card.Scale(new SizeF(factor,factor));}
    int y=0;foreach(var item in newsItems){
      // Dates in yyyy-MM-dd are shown in Brazilian Portuguese and upper-cased. Any other format
      // shows an empty date.
      DateTime date;string dateText=DateTime.TryParseExact(item.Date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out date)?date.ToString("dd MMM yyyy",System.Globalization.CultureInfo.GetCultureInfo("pt-BR")).ToUpperInvariant():"";
      int titleHeight;using(Font f=Theme.Font(17,true))titleHeight=Math.Max(30,TextRenderer.MeasureText(item.Title,f,new Size(760,1000),TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height);
      int summaryHeight;using(Font f=Theme.Font(10))summaryHeight=Math.Max(36,TextRenderer.MeasureText(item.Summary,f,new Size(760,1000),TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix).Height);
      // Card height follows the measured text. A title of 30 and a summary of 36 give summaryTop
      // 83, actionTop 131 and height 173, and the next card starts 14 pixels lower.
      int titleTop=53,summaryTop=titleTop+titleHeight,actionTop=summaryTop+summaryHeight+12,height=actionTop+42;
      var card=new Panel{Name="news-"+item.Id,Bounds=new Rectangle(0,y,806,height),BackColor=Theme.Card};newsList.Controls.Add(card);
      LabelAt(card,item.Category.ToUpperInvariant()+"   /   "+dateText,20,16,760,20,8,Theme.Gold,true);
      LabelAt(card,item.Title,18,titleTop-10,770,titleHeight,17,Theme.Text,true);LabelAt(card,item.Summary,20,summaryTop,760,summaryHeight,10,Theme.Muted);
      // Only the path, query and fragment of the item's URL are used, appended to the fixed site
      // base. Its host is ignored, and a path containing "wiki" switches the button label.
      var more=new PremiumButton{Name="readNews",Text=new Uri(item.Url).AbsolutePath.Contains("wiki")?"Ver na wiki  ↗":"Visitar site  ↗",Tag=item.Url,Bounds=new Rectangle(18,actionTop,210,30),BackColor=Theme.Card,ForeColor=Theme.Gold};more.Click+=delegate{OpenSite(new Uri(item.Url).PathAndQuery+new Uri(item.Url).Fragment);};card.Controls.Add(more);if(Math.Abs(factor-1)>0.001f)card.Scale(new SizeF(factor,factor));
      y+=height+14;
    }
  }
}
