/*
 * Runs the launcher's single fixed-size window: it paints the artwork, shows news, checks and
 * patches the installation against a remote release manifest, and starts the game. When the window
 * is first shown, news loading starts without being awaited and runs alongside UpdateAsync, unless
 * preview mode skips both. UpdateAsync is the only method that sets the shared cancellation
 * source, and it decides whether Play becomes enabled. The close handler and UpdateAsync work
 * together to defer closing until an update has been cancelled. The account and settings dialogs
 * replace the session and settings fields, then call ApplyLanguage so every label is rebuilt in
 * the chosen language.
 */
using Quavilia.Launcher.Core;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Quavilia.Launcher;

internal sealed class MainWindow : Form
{
    private static readonly Color Gold=Color.FromArgb(220,187,124), Ink=Color.FromArgb(15,20,27), Muted=Color.FromArgb(156,166,173);
    /// <summary>
    /// root is the installation folder that manifests are applied to, and data holds settings,
    /// cached news, manifest caches and downloads.
    /// </summary>
    private readonly string root,data,manifestUrl,newsUrl;
    private readonly string? renderPath;
    private readonly bool preview;
    private readonly AccountStore accounts;
    private LauncherSettings settings;
    private Session session;
    /// <summary>
    /// This one client serves news, manifest, patch and self-update requests, so its 10-minute
    /// limit caps every request; the news and manifest fetches add shorter timeouts of their own.
    /// </summary>
    private readonly HttpClient http=new(){Timeout=TimeSpan.FromMinutes(10)};
    private readonly Button play=new(),repair=new(),cancelButton=new(),accountButton=new(),settingsButton=new();
    private readonly Label status=new(),transfer=new(),version=new(),identity=new(),newsTitle=new(),eyebrow=new(),headline=new(),subtitle=new(),bottomTitle=new();
    private readonly RichTextBox news=new();
    private readonly ProgressBar progress=new();
    /// <summary>
    /// This is non-null only while UpdateAsync runs; the Cancel button and the close handler both
    /// signal through it.
    /// </summary>
    private CancellationTokenSource? operation;
    private Image? art;
    /// <summary>
    /// fallbackNews stays true while the news box shows the built-in text, so that ApplyLanguage
    /// can retranslate it. closing means the form is really closing, so handlers must stop touching
    /// controls. closeRequested records a close that was put off until the update finished.
    /// </summary>
    private bool fallbackNews=true,ready,busy,closing,closeRequested;
    /// <summary>
    /// state holds one of the keys switched on in ApplyLanguage, so a language change can rebuild
    /// the status line without rerunning the check.
    /// </summary>
    private string state="checking",gameVersion="";

    internal MainWindow(string root,string data,bool preview,string? renderPath,string manifestUrl,string newsUrl)
    {
        this.root=root;this.data=data;this.preview=preview;this.renderPath=renderPath;this.manifestUrl=manifestUrl;this.newsUrl=newsUrl;
        accounts=new(data,root);settings=LauncherSettings.Load(data);session=AccountStore.Guest();
        // Setting MinimumSize and MaximumSize to the same Size locks the window, which the
        // absolute control coordinates below depend on.
        Text="Kingdoms of Quavilia";ClientSize=new(1100,700);MinimumSize=MaximumSize=Size;FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        BackColor=Ink;ForeColor=Color.White;Font=new("Segoe UI",10);DoubleBuffered=true;
        var image=Path.Combine(AppContext.BaseDirectory,"art","background.png");
        if(!File.Exists(image))image=Path.Combine(root,"Launcher","art","background.png");
        // The image is copied into a new Bitmap and the source disposed, because Image.FromFile
        // keeps the file locked for as long as the image lives.
        if(File.Exists(image)){using var source=Image.FromFile(image);art=new Bitmap(source);}
        Controls.Add(LabelAt("KINGDOMS\nOF QUAVILIA",34,28,330,86,25,Gold,FontStyle.Bold,"Georgia"));
        version.SetBounds(770,32,290,22);version.TextAlign=ContentAlignment.MiddleRight;version.ForeColor=Muted;Controls.Add(version);
        identity.SetBounds(695,66,365,26);identity.TextAlign=ContentAlignment.MiddleRight;identity.ForeColor=Color.WhiteSmoke;Controls.Add(identity);
        ConfigureButton(accountButton,808,101,118,34,false);ConfigureButton(settingsButton,938,101,122,34,false);
        accountButton.Click+=(_,_)=>ShowAccount();settingsButton.Click+=(_,_)=>ShowSettings();
        newsTitle.SetBounds(34,164,315,28);newsTitle.Font=new("Segoe UI",10,FontStyle.Bold);newsTitle.ForeColor=Gold;Controls.Add(newsTitle);
        news.SetBounds(34,205,305,287);news.BackColor=Color.FromArgb(18,25,33);news.ForeColor=Color.FromArgb(213,218,219);news.BorderStyle=BorderStyle.None;news.ReadOnly=true;news.Font=new("Segoe UI",10);news.ScrollBars=RichTextBoxScrollBars.Vertical;news.DetectUrls=false;Controls.Add(news);
        eyebrow.SetBounds(402,220,600,25);eyebrow.ForeColor=Gold;eyebrow.Font=new("Segoe UI",10,FontStyle.Bold);Controls.Add(eyebrow);
        headline.SetBounds(398,255,650,120);headline.Font=new("Georgia",34,FontStyle.Bold);Controls.Add(headline);
        subtitle.SetBounds(403,389,525,63);subtitle.Font=new("Segoe UI",12);subtitle.ForeColor=Color.FromArgb(221,225,225);Controls.Add(subtitle);
        bottomTitle.SetBounds(34,538,670,28);bottomTitle.Font=new("Segoe UI",12,FontStyle.Bold);bottomTitle.ForeColor=Gold;Controls.Add(bottomTitle);
        status.SetBounds(34,574,705,28);status.ForeColor=Color.WhiteSmoke;Controls.Add(status);
        transfer.SetBounds(34,611,690,22);transfer.ForeColor=Muted;transfer.Font=new("Segoe UI",9);Controls.Add(transfer);
        progress.SetBounds(34,647,695,8);progress.Style=ProgressBarStyle.Continuous;Controls.Add(progress);
        // Play starts disabled, and only a successful UpdateAsync sets ready, which SetBusy then
        // turns into an enabled button.
        ConfigureButton(play,779,550,281,66,true);play.Font=new("Segoe UI",19,FontStyle.Bold);play.Enabled=false;play.Click+=async(_,_)=>await StartGameAsync();
        ConfigureButton(repair,779,631,136,32,false);repair.Click+=async(_,_)=>await UpdateAsync();
        ConfigureButton(cancelButton,927,631,133,32,false);cancelButton.Enabled=false;cancelButton.Click+=(_,_)=>operation?.Cancel();
        // Labels are made transparent so the artwork and gradient painted in OnPaintBackground
        // show through behind them.
        foreach(var label in Controls.OfType<Label>())label.BackColor=Color.Transparent;
        ApplyLanguage();
        // In preview mode no network work happens. Otherwise news is fetched without being
        // awaited, so a slow news server never delays the file check.
        Shown+=async(_,_)=>{
            if(preview)
            {
                state="preview";ApplyLanguage();news.Text=FallbackNews();
            }
            else
            {
                _=LoadNewsAsync();await UpdateAsync();
            }
            // When a render path is given, the window waits 250 ms so the controls have painted,
            // saves itself as a PNG at that path, and closes. This happens after the update has
            // been awaited, so the close is not deferred.
            if(renderPath!=null)
            {
                await Task.Delay(250);
                using var bitmap=new Bitmap(Width,Height);
                DrawToBitmap(bitmap,new(Point.Empty,Size));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(renderPath))!);
                bitmap.Save(renderPath,System.Drawing.Imaging.ImageFormat.Png);Close();
            }
        };
        // While an update runs, the close is refused and the update is cancelled instead.
        // UpdateAsync's finally block then calls Close again, and because operation is null by
        // then, the second attempt sets closing and goes through.
        FormClosing+=(_,e)=>{if(operation!=null){e.Cancel=true;closeRequested=true;operation.Cancel();}else closing=true;};
        FormClosed+=(_,_)=>{art?.Dispose();http.Dispose();};
    }

    /// <summary>
    /// Any language value other than "en" selects the Portuguese text, so unknown or missing
    /// settings fall back to Portuguese.
    /// </summary>
    private string T(string pt,string en)=>settings.Language=="en"?en:pt;

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Ink);
        if(art!=null)
        {
            // The scale is the larger of the width fit and a 530-pixel height fit, so the art
            // always covers the upper panel. For example, 1920×1080 art gives max(0.573, 0.491) =
            // 0.573, which draws it at 1100×618 from the top-left corner, and the bottom panel
            // paints over the overflow.
            float scale=Math.Max(ClientSize.Width/(float)art.Width,530f/art.Height);
            e.Graphics.DrawImage(art,new Rectangle(0,0,(int)(art.Width*scale),(int)(art.Height*scale)));
        }
        // The gradient runs from nearly opaque on the left to faint on the right, which darkens
        // the news column more than the headline area.
        using(var shade=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0,0,Width,530),Color.FromArgb(232,10,17,25),Color.FromArgb(25,10,17,25),System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            e.Graphics.FillRectangle(shade,0,0,Width,530);
        using var bottom=new SolidBrush(Color.FromArgb(240,13,20,28));e.Graphics.FillRectangle(bottom,0,520,Width,180);
        // These draw the divider above the bottom panel and the vertical rule between the news
        // column and the headline.
        using var line=new Pen(Color.FromArgb(90,Gold));e.Graphics.DrawLine(line,34,520,1060,520);e.Graphics.DrawLine(line,366,164,366,490);
    }

    private static Label LabelAt(string text,int x,int y,int w,int h,float size,Color color,FontStyle style=FontStyle.Regular,string face="Segoe UI")=>
        new(){Text=text,Location=new(x,y),Size=new(w,h),Font=new(face,size,style),ForeColor=color,BackColor=Color.Transparent};

    private void ConfigureButton(Button button,int x,int y,int w,int h,bool accent)
    {
        button.SetBounds(x,y,w,h);button.FlatStyle=FlatStyle.Flat;
        button.FlatAppearance.BorderColor=Color.FromArgb(105,Gold);
        button.FlatAppearance.MouseOverBackColor=accent?Color.FromArgb(239,211,160):Color.FromArgb(45,53,61);
        button.BackColor=accent?Gold:Color.FromArgb(25,33,43);button.ForeColor=accent?Ink:Gold;
        button.Cursor=Cursors.Hand;Controls.Add(button);
    }

    private void ApplyLanguage()
    {
        accountButton.Text=T("Conta","Account");settingsButton.Text=T("Definições","Settings");
        newsTitle.Text=T("CRÓNICAS DE QUAVILIA","QUAVILIA CHRONICLES");
        eyebrow.Text=T("UM MUNDO À TUA ESPERA","A WORLD AWAITS");
        headline.Text=T("A tua próxima\ngrande aventura.","Your next\ngreat adventure.");
        subtitle.Text=T("Reúne os teus aliados. Explora novos reinos.\nEscreve a tua história em Quavilia.","Gather your allies. Explore new kingdoms.\nWrite your story in Quavilia.");
        bottomTitle.Text=T("PORTAL PARA QUAVILIA","GATEWAY TO QUAVILIA");
        play.Text=T("JOGAR","PLAY");repair.Text=T("Reparar","Repair");cancelButton.Text=T("Cancelar","Cancel");
        version.Text="LAUNCHER "+Program.CurrentVersion+"   /   "+T("CLIENTE DE TESTES","TEST CLIENT");
        identity.Text=session.Guest?T("Convidado · sessão local","Guest · local session"):(session.User+" · "+T("conta online","online account"));
        // Downloaded or cached news is left alone; only the built-in text depends on the language.
        if(fallbackNews)news.Text=FallbackNews();
        status.Text=state switch
        {
            "preview"=>T("Pré-visualização · atualização automática desativada","Preview · automatic updates disabled"),
            "ready"=>T("Pronto para jogar · todos os ficheiros verificados","Ready to play · all files verified"),
            "offline"=>T("Pronto para jogar · instalação verificada offline","Ready to play · installation verified offline"),
            "cancelled"=>T("Verificação cancelada. Usa Reparar para continuar.","Check cancelled. Use Repair to continue."),
            "error"=>T("Não foi possível preparar o jogo.","Unable to prepare the game."),
            _=>T("A verificar o manifesto e os ficheiros…","Checking the manifest and files…")
        };
        // Other states leave transfer untouched, so an error message or progress line written by
        // UpdateAsync survives a language change.
        if(state is "ready" or "offline")transfer.Text=T("Versão do jogo ","Game version ")+gameVersion;
    }

    private string FallbackNews()=>T(
        "18 SETEMBRO 2026\n\nBem-vindo a Quavilia\n\nO teu ponto de partida para explorar os reinos, reunir aliados e descobrir novas histórias.\n\nCLIENTE DE TESTES\n\nUsa Reparar para verificar os ficheiros da instalação. Entra na tua conta para receber uma sessão online ou continua como convidado.\n\nNotícias locais · disponíveis sem ligação.",
        "18 SEPTEMBER 2026\n\nWelcome to Quavilia\n\nYour starting point for exploring kingdoms, gathering allies and discovering new stories.\n\nTEST CLIENT\n\nUse Repair to verify installation files. Sign in to get an online session or continue as a guest.\n\nLocal news · available offline.");

    /// <summary>
    /// News is fetched as HTML and turned into plain text. The result is stored in news.txt, and
    /// that file is shown again whenever a later fetch fails.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var html=await http.GetStringAsync(newsUrl,timeout.Token);
            // Oversized and empty pages are thrown on purpose, so they take the same
            // cache-or-fallback path as network errors.
            if(html.Length>200_000)throw new InvalidDataException();
            // Script and style elements are removed together with their contents first, because
            // the general tag strip below would leave their code behind as text.
            var text=Regex.Replace(html,"<(script|style)\\b[^>]*>[\\s\\S]*?</\\1>", string.Empty,RegexOptions.IgnoreCase);
            // Block-level tags become line breaks so paragraphs stay separate once the markup is
            // gone.
            text=Regex.Replace(text,"</?(p|div|h[1-6]|li|br)\\b[^>]*>","\n",RegexOptions.IgnoreCase);
            // Entities are decoded only after tags are removed, so an encoded "&lt;" ends up as
            // literal text and is not stripped as a tag.
            text=WebUtility.HtmlDecode(Regex.Replace(text,"<[^>]+>",string.Empty));
            // Any run of three or more line breaks, whitespace between them included, is reduced
            // to one blank line; for example, five newlines in a row become two.
            text=Regex.Replace(text,@"\n\s*\n\s*\n","\n\n").Trim();
            if(text.Length==0)throw new InvalidDataException();
            Program.AtomicText(Path.Combine(data,"news.txt"),text);
            // The fetch can finish after the window has started closing, and then the news box
            // must not be touched; the text has still been cached.
            if(!closing)
            {
                fallbackNews=false;
                news.Text=text;
            }
        }
        catch
        {
            if(closing)return;
            var path=Path.Combine(data,"news.txt");
            try
            {
                // When neither the fetch nor a cached file is available, the built-in text is used
                // and marked as fallback so it follows language changes.
                fallbackNews=!File.Exists(path);
                news.Text=fallbackNews?FallbackNews():File.ReadAllText(path);
            }
            catch
            {
                fallbackNews=true;
                news.Text=FallbackNews();
            }
        }
    }

    /// <summary>
    /// Play needs both a verified install and an idle window, and Cancel is enabled only while
    /// something is in progress.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy=value;
        play.Enabled=ready&&!busy;repair.Enabled=!busy;accountButton.Enabled=settingsButton.Enabled=!busy;cancelButton.Enabled=busy;
    }

    private async Task UpdateAsync()
    {
        // The busy check stops a second Repair click from starting a parallel patch run over the
        // same files.
        if(busy||preview)return;
        state="checking";ready=false;SetBusy(true);operation=new();var token=operation.Token;progress.Value=0;
        status.Text=T("A verificar o manifesto e os ficheiros…","Checking the manifest and files…");transfer.Text="";
        try
        {
            // The cache name comes from the first 16 hex characters of a SHA-256 of the
            // upper-cased root. Each installation folder therefore keeps its own manifest, and
            // paths that differ only in letter case share one.
            var key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0,16);
            var cache=Path.Combine(data,"manifest-"+key+".json");
            string json;bool offline=false;
            try
            {
                // The linked source ends the request after 15 seconds, and a user cancel still
                // reaches it.
                using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(15));
                json=await http.GetStringAsync(manifestUrl,timeout.Token);
            }
            catch(Exception offlineError)when(offlineError is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
            {
                if(!File.Exists(cache))throw new IOException(T("Sem manifesto disponível. Liga-te à rede e usa Reparar.","No manifest available. Connect and use Repair."),offlineError);
                json=await File.ReadAllTextAsync(cache,token);offline=true;
            }
            ReleaseManifest manifest;
            // A null result is turned into InvalidDataException, so it ends in the error state
            // just like malformed JSON does.
            try{manifest=JsonSerializer.Deserialize<ReleaseManifest>(json,Program.Json)??throw new InvalidDataException("Manifesto inválido.");}
            catch(JsonException manifestError)
            {
                throw new InvalidDataException(T("O servidor não devolveu um manifesto JSON válido. Tenta mais tarde.","The server did not return a valid JSON manifest. Try again later."),manifestError);
            }
            Patcher.Validate(root,manifest);
            // Even a manifest that passes validation is rejected unless it lists the engine
            // executable that the game launch needs.
            if(manifest.Files.Any(f=>f.Path.Equals("Windows3D/Runtime/QuaviliaEngine.exe",StringComparison.OrdinalIgnoreCase))==false)
                throw new InvalidDataException(T("O manifesto não inclui o motor do jogo.","The manifest does not include the game engine."));
            // Offline, nothing can be downloaded, so any file the diff reports as missing or
            // changed makes the install unusable.
            if(offline)
            {
                var pending=await Patcher.DiffAsync(root,manifest,token);
                if(pending.Count!=0)throw new IOException(T("Há ficheiros em falta ou alterados. É necessária ligação para reparar.","Files are missing or changed. Connect to repair."));
            }
            else
            {
                // Progress<T> is created here on the UI thread and posts each report back to it,
                // so the labels can be set directly. For example, 52428800 of 104857600 bytes
                // shows 50.0 / 100.0 MB at 50%, and a total of 0 shows as full.
                var progressReport=new Progress<PatchProgress>(p=>
                {
                    if(closing)return;
                    status.Text=p.Path.Length==0?T("A concluir a verificação…","Finishing verification…"):T("A atualizar: ","Updating: ")+p.Path;
                    transfer.Text=$"{p.Bytes/1048576.0:F1} / {p.Total/1048576.0:F1} MB   ·   {p.BytesPerSecond/1048576.0:F1} MB/s";
                    progress.Value=p.Total==0?100:(int)Math.Clamp(p.Bytes*100.0/p.Total,0,100);
                });
                await new Patcher(http,Path.Combine(data,"downloads")).ApplyAsync(root,manifest,progressReport,token);
                // The manifest is cached only after ApplyAsync succeeds, so offline runs compare
                // against a release that was actually installed.
                Program.AtomicText(cache,json);
            }
            // A cancel that arrives after the last awaited step still counts, and the install is
            // not marked ready.
            token.ThrowIfCancellationRequested();
            ready=true;state=offline?"offline":"ready";gameVersion=manifest.Version;progress.Value=100;
            status.Text=offline
                ?T("Pronto para jogar · instalação verificada offline","Ready to play · installation verified offline")
                :T("Pronto para jogar · todos os ficheiros verificados","Ready to play · all files verified");
            transfer.Text=T("Versão do jogo ","Game version ")+manifest.Version;
            // Self-update is tried only online. Cancelling it is rethrown into the cancelled
            // state, while any other failure only appends a note and the game stays ready.
            if(!offline)
            {
                try
                {
                    var updating=await SelfUpdater.DownloadAsync(http,manifest.Launcher,token);
                    if(updating)transfer.Text+=T(" · Launcher atualiza no próximo arranque"," · Launcher updates on next start");
                }
                catch(OperationCanceledException)
                {
                    throw;
                }
                catch(Exception updateError)
                {
                    transfer.Text+=T(" · Atualização do launcher pendente: ",
                        " · Launcher update pending: ")+updateError.Message;
                }
            }
        }
        catch(OperationCanceledException)
        {
            state="cancelled";ready=false;status.Text=T("Verificação cancelada. Usa Reparar para continuar.","Check cancelled. Use Repair to continue.");
        }
        catch(Exception ex)
        {
            state="error";ready=false;status.Text=T("Não foi possível preparar o jogo.","Unable to prepare the game.");transfer.Text=ex.Message;
        }
        finally
        {
            // operation is cleared before closing is checked, so the repeated Close call below
            // passes the close handler and the form can close.
            operation.Dispose();operation=null;if(!closing)SetBusy(false);
            if(closeRequested&&!closing)Close();
        }
    }

    /// <summary>
    /// The launcher stays busy while the game runs, which blocks Repair, Account and Settings until
    /// the child process exits.
    /// </summary>
    private async Task StartGameAsync()
    {
        if(!ready||busy||preview)return;
        SetBusy(true);
        try
        {
            // Settings are saved before launching so the data folder holds the current values when
            // the game starts.
            var start=GameLaunch.Create(root,session);settings.Save(data);
            using var child=Process.Start(start)??throw new IOException(T("O jogo não arrancou.","The game did not start."));
            // Without minimize-on-play the launcher closes right away. Since no update is running,
            // the close is not deferred.
            if(!settings.MinimizeOnPlay){Close();return;}
            WindowState=FormWindowState.Minimized;
            await child.WaitForExitAsync();
            // If the user closed the launcher while the game was running, closing is set and the
            // window is left alone.
            if(!closing){WindowState=FormWindowState.Normal;Activate();}
        }
        catch(Exception ex)
        {
            if(!closing)MessageBox.Show(this,ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        finally{if(!closing)SetBusy(false);}
    }

    /// <summary>
    /// Shows a modal sign-in dialog that either replaces the session with an online login or
    /// switches to a guest session. When the dialog closes, ApplyLanguage refreshes the identity
    /// label.
    /// </summary>
    private void ShowAccount()
    {
        using var form=Dialog(T("A tua conta","Your account"),430,425);
        using var loginCancellation=new CancellationTokenSource();
        var online=accounts.OnlineLogin;
        form.Controls.Add(LabelAt(T("CONTA ONLINE","ONLINE ACCOUNT"),26,24,370,28,12,Gold,FontStyle.Bold,"Segoe UI"));
        form.Controls.Add(LabelAt(online?T("Entra com a tua conta do jogo. A sessão dura 12 h.\nA palavra-passe e o token não são guardados.","Sign in with your game account. Sessions last 12 h.\nYour password and token are not saved."):
            T("Falta client-server.json na instalação.\nPodes continuar como convidado.","client-server.json is missing from the installation.\nYou can continue as a guest."),26,60,375,50,10,Muted,FontStyle.Regular,"Segoe UI"));
        form.Controls.Add(LabelAt(T("ID de conta","Account ID"),26,119,370,23,10,Color.White));
        // A guest session is prefilled with the username the account store remembers, and a
        // signed-in session with its current user.
        var user=new TextBox{Text=session.Guest?accounts.ReadUsername():session.User,Location=new(26,146),Size=new(376,28),MaxLength=24};
        form.Controls.Add(user);
        form.Controls.Add(LabelAt(T("Palavra-passe","Password"),26,183,370,23,10,Color.White));
        var password=new TextBox{Location=new(26,209),Size=new(376,28),UseSystemPasswordChar=true,MaxLength=128};form.Controls.Add(password);
        var feedback=LabelAt("",26,246,376,65,9,Color.FromArgb(240,179,150),FontStyle.Regular,"Segoe UI");form.Controls.Add(feedback);
        // Sign-in is allowed only when the account store reports that online login is available;
        // guest access always works.
        var login=DialogButton(form,T("Entrar","Sign in"),26,335,180);login.Enabled=online;
        var guest=DialogButton(form,T("Entrar como convidado","Continue as guest"),216,335,186);
        // Closing the dialog cancels a login still in flight, which makes the handler return
        // quietly from its cancel branch.
        form.FormClosing+=(_,_)=>loginCancellation.Cancel();
        login.Click+=async(_,_)=>
        {
            // The account ID must contain visible text and no control characters, and the password
            // must not be empty, before any network call is made.
            if(string.IsNullOrWhiteSpace(user.Text)||user.Text.Any(char.IsControl)||password.Text.Length==0)
            {
                feedback.Text=T("Preenche um ID de conta válido e a palavra-passe.","Enter a valid account ID and password.");return;
            }
            login.Enabled=guest.Enabled=user.Enabled=password.Enabled=false;feedback.Text=T("A autenticar no servidor…","Signing in to the server…");
            try
            {
                var loggedIn=await accounts.LoginAsync(user.Text,password.Text,loginCancellation.Token);
                // The dialog may have been closed during the await, so the new session is only
                // taken when the form is still alive.
                if(!form.IsDisposed){session=loggedIn;password.Clear();form.Close();}
            }
            catch(OperationCanceledException)
            {
                return;
            }
            catch(Exception ex)
            {
                if(!form.IsDisposed)feedback.Text=ex.Message;
            }
            finally{if(!form.IsDisposed){password.Clear();login.Enabled=online;guest.Enabled=user.Enabled=password.Enabled=true;}}
        };
        guest.Click+=(_,_)=>{session=accounts.UseGuest();password.Clear();form.Close();};
        form.AcceptButton=login;
        form.ShowDialog(this);
        ApplyLanguage();
    }

    /// <summary>
    /// Builds the settings dialog from the current values. Saving replaces the settings field and
    /// writes it to the data folder; closing the dialog any other way discards the changes.
    /// </summary>
    private void ShowSettings()
    {
        using var form=Dialog(T("Definições","Settings"),470,480);
        form.Controls.Add(LabelAt(T("IMAGEM E PREFERÊNCIAS","DISPLAY AND PREFERENCES"),26,22,425,30,12,Gold,FontStyle.Bold,"Segoe UI"));
        form.Controls.Add(LabelAt(T("Resolução","Resolution"),26,72,190,24,10,Color.White));
        var resolution=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new(26,102),Size=new(190,30)};
        resolution.Items.AddRange(["1280 × 720","1366 × 768","1600 × 900","1920 × 1080","2560 × 1440","3840 × 2160"]);
        // The saved resolution is matched against the list text; a size that is not in the list
        // selects index 3, which is 1920 × 1080.
        resolution.SelectedItem=$"{settings.Width} × {settings.Height}";if(resolution.SelectedIndex<0)resolution.SelectedIndex=3;form.Controls.Add(resolution);
        form.Controls.Add(LabelAt(T("Idioma","Language"),248,72,190,24,10,Color.White));
        var language=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new(248,102),Size=new(190,30)};
        language.Items.AddRange(["Português","English"]);language.SelectedIndex=settings.Language=="en"?1:0;form.Controls.Add(language);
        var full=new CheckBox{Text=T("Ecrã inteiro","Fullscreen"),Checked=settings.Fullscreen,Location=new(26,159),Size=new(400,26)};form.Controls.Add(full);
        var minimize=new CheckBox{Text=T("Minimizar o launcher ao jogar","Minimize launcher when playing"),Checked=settings.MinimizeOnPlay,Location=new(26,192),Size=new(410,26)};form.Controls.Add(minimize);
        form.Controls.Add(LabelAt(T("Qualidade da relva","Grass quality"),26,238,400,24,10,Color.White));
        var grass=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new(26,268),Size=new(190,30)};
        grass.Items.AddRange([T("Desligada","Off"),T("Baixa","Low"),T("Alta","High")]);grass.SelectedIndex=settings.GrassQuality;form.Controls.Add(grass);
        form.Controls.Add(LabelAt(T("Pasta de instalação","Installation folder"),26,330,400,24,10,Muted));form.Controls.Add(new TextBox{Text=root,ReadOnly=true,Location=new(26,359),Size=new(412,28)});
        DialogButton(form,T("Guardar","Save"),258,417,180).Click+=(_,_)=>
        {
            try
            {
                // The entry text is split on the multiplication sign; for example, "1920 × 1080"
                // gives "1920 " and " 1080", which are trimmed and then parsed.
                var parts=resolution.Text.Split('×');
                settings=new(int.Parse(parts[0].Trim()),int.Parse(parts[1].Trim()),full.Checked,language.SelectedIndex==1?"en":"pt",minimize.Checked,grass.SelectedIndex);
                settings.Save(data);form.Close();
            }
            catch(Exception ex){MessageBox.Show(form,ex.Message,Text);}
        };
        // ApplyLanguage runs after every close, so a new language applies at once to the main
        // window.
        form.ShowDialog(this);ApplyLanguage();
    }

    /// <summary>
    /// Dialogs share the main window's colours and font, so their controls match the launcher's
    /// look.
    /// </summary>
    private Form Dialog(string title,int width,int height)=>new(){Text=title,ClientSize=new(width,height),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,StartPosition=FormStartPosition.CenterParent,BackColor=Ink,ForeColor=Color.White,Font=Font};
    /// <summary>
    /// The button is added to the form and returned so the caller can attach its Click handler or
    /// make it the accept button.
    /// </summary>
    private static Button DialogButton(Form form,string text,int x,int y,int width)
    {var button=new Button{Text=text,Location=new(x,y),Size=new(width,38),FlatStyle=FlatStyle.Flat,BackColor=Gold,ForeColor=Ink};form.Controls.Add(button);return button;}
}
