/*
 * The launcher's main window: the user picks one of two game servers, enters a nickname, and
 * presses play to bring that server's client up to date and start it, with live progress and a
 * cancel button. At startup it also checks the server's online status and whether a newer launcher
 * exists, which can be downloaded and installed. The flags busy, running and checkingLauncher are
 * shared by every handler: they stop two network or game operations from overlapping, decide which
 * buttons are enabled, and decide whether the window may close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BRITENEX {
/// <summary>
/// Fixed-size window: a left panel holds the server choice and the launcher-update button, and the
/// right side shows the selected server's details, nickname, status and play controls.
/// </summary>
public class LauncherForm : Form {
 /// <summary>
 /// Palette used by the control helpers below and by the form itself; primary buttons swap accent
 /// and background colours.
 /// </summary>
 public static readonly Color BackgroundColor=Color.FromArgb(12,17,25),PanelColor=Color.FromArgb(19,28,41),TextColor=Color.FromArgb(234,241,251),MutedColor=Color.FromArgb(146,165,190),AccentColor=Color.FromArgb(66,190,245);
 readonly Settings settings;
 readonly RadioButton beta,industrial;
 readonly TextBox nickname;
 readonly Button play,menu,cancel,launcherUpdate;
 LauncherRelease availableLauncher;
 /// <summary>
 /// Set while a launcher version check is in flight, so a second check or an install cannot start
 /// during it.
 /// </summary>
 bool checkingLauncher;
 readonly Label title,description,address,status,detail,serverState;
 readonly ProgressBar progress;
 CancellationTokenSource cancellation;
 /// <summary>
 /// busy covers an update or launcher install; running covers the lifetime of the game process,
 /// including time after the update finished.
 /// </summary>
 bool busy,running;
 /// <summary>
 /// Any state other than the beta button being checked counts as the industrial server.
 /// </summary>
 string Selected{get{return beta.Checked?"beta":"industrial";}}
 /// <summary>
 /// Each helper creates the control, adds it to the parent and returns it, so the constructor can
 /// place and keep controls in one call.
 /// </summary>
 public static Label LabelAt(Control parent,string text,int x,int y,int width,int height,float size,Color color){var e=new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),ForeColor=color,Font=new Font("Segoe UI",size),BackColor=Color.Transparent};parent.Controls.Add(e);return e;}
 public static Button ButtonAt(Control parent,string text,int x,int y,int width,int height,bool primary){var e=new Button{Text=text,Location=new Point(x,y),Size=new Size(width,height),BackColor=primary?AccentColor:Color.FromArgb(30,45,64),ForeColor=primary?BackgroundColor:TextColor,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Font=new Font("Segoe UI Semibold",10),UseVisualStyleBackColor=false};e.FlatAppearance.BorderSize=0;parent.Controls.Add(e);return e;}
 public static TextBox TextBoxAt(Control parent,string text,int x,int y,int width){var e=new TextBox{Text=text,Location=new Point(x,y),Width=width,BorderStyle=BorderStyle.FixedSingle,BackColor=Color.FromArgb(25,37,53),ForeColor=TextColor,Font=new Font("Segoe UI",13)};parent.Controls.Add(e);return e;}
 /// <summary>
 /// With preview set, no network work starts: the Shown handler is not attached and selection
 /// changes do not load server status.
 /// </summary>
 public LauncherForm(Settings value,bool preview=false){settings=value;Text="BRITENEX Launcher";ClientSize=new Size(900,590);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=BackgroundColor;ForeColor=TextColor;Font=new Font("Segoe UI",10);AutoScaleMode=AutoScaleMode.Dpi;
 // The icon is optional; if the resource is missing the default form icon stays.
 using(var i=typeof(LauncherForm).Assembly.GetManifestResourceStream("owl.ico"))if(i!=null)Icon=new Icon(i);
 var panel=new Panel{Dock=DockStyle.Left,Width=244,BackColor=PanelColor};Controls.Add(panel);
 // The picture is copied into a new Bitmap because an image from Image.FromStream needs its stream
 // kept open; the copy lets both using blocks dispose the stream and source image.
 var owl=new PictureBox{Location=new Point(33,12),Size=new Size(178,132),SizeMode=PictureBoxSizeMode.Zoom,TabStop=false};using(var s=typeof(LauncherForm).Assembly.GetManifestResourceStream("owl.png"))if(s!=null)using(var i=Image.FromStream(s))owl.Image=new Bitmap(i);panel.Controls.Add(owl);
 LabelAt(panel,"NIGHT OWL",24,145,210,25,11,TextColor);LabelAt(panel,"Выбери свой мир",24,173,210,24,10,MutedColor);
 beta=ServerChoice(panel,"BETA 1.7.3\nКлассический\nMinecraft",228);industrial=ServerChoice(panel,"INDUSTRIAL 1.4.7\nМоды, заводы\nи технологии",340);
 // One button with two modes: it checks for a launcher update until one is found, then installs
 // it.
 launcherUpdate=ButtonAt(panel,"Проверить лаунчер",18,464,208,54,false);launcherUpdate.Font=new Font("Segoe UI",9);launcherUpdate.Click+=async delegate{if(availableLauncher==null)await CheckLauncher(true);else await InstallLauncher();};
 LabelAt(panel,"BRITENEX LAUNCHER  /  1.2.3",24,539,210,22,9,MutedColor);
 LabelAt(this,"ТВОЙ СЕРВЕР. ТВОЯ ИГРА.",282,37,400,22,9,AccentColor);menu=ButtonAt(this,"☰  Меню",750,27,116,40,false);menu.AccessibleName="Меню и настройки";
 title=LabelAt(this,"Industrial",279,100,585,55,30,TextColor);description=LabelAt(this,"",283,168,568,54,11,MutedColor);address=LabelAt(this,"",283,237,568,25,10,AccentColor);serverState=LabelAt(this,preview?"Статус обновится при открытии лаунчера":"Проверяем статус сервера…",283,265,568,22,9,MutedColor);
 LabelAt(this,"НИКНЕЙМ",283,294,400,22,9,MutedColor);nickname=TextBoxAt(this,settings.Nickname??"",283,324,380);nickname.MaxLength=16;nickname.AccessibleName="Никнейм";LabelAt(this,"Один ник — тот же инвентарь и прогресс на сервере.",283,365,572,24,9,MutedColor);
 status=LabelAt(this,"Готов к игре",283,419,565,23,10,TextColor);detail=LabelAt(this,"Обновления проверяются перед запуском.",283,446,565,22,9,MutedColor);
 // Maximum is 1000 so progress is shown in tenths of a percent.
 progress=new ProgressBar{Location=new Point(284,481),Size=new Size(580,6),Maximum=1000,Style=ProgressBarStyle.Continuous};Controls.Add(progress);play=ButtonAt(this,"Играть  →",283,511,420,48,true);cancel=ButtonAt(this,"Отмена",719,511,145,48,false);cancel.Enabled=false;
 // A saved server of anything but "beta", including null, selects industrial; the change handlers
 // are attached only afterwards, so RefreshServer is called explicitly at the end.
 industrial.Checked=settings.Server!="beta";beta.Checked=settings.Server=="beta";
 // CheckedChanged fires on both buttons when the choice moves, so each handler acts only for the
 // one that became checked; the Visible test keeps status loading out of construction.
 beta.CheckedChanged+=async delegate{if(beta.Checked){RefreshServer();if(!preview&&Visible)await LoadStatus();}};industrial.CheckedChanged+=async delegate{if(industrial.Checked){RefreshServer();if(!preview&&Visible)await LoadStatus();}};
 // After the window is shown, server status and the launcher check run together; Cancel only
 // signals the token, and the running operation reports the result itself.
 if(!preview)Shown+=async delegate{await Task.WhenAll(LoadStatus(),CheckLauncher(false));};menu.Click+=delegate{OpenSettings();};play.Click+=async delegate{await RunUpdate(true);};cancel.Click+=delegate{if(cancellation!=null){cancellation.Cancel();cancel.Enabled=false;status.Text="Отменяем загрузку…";}};
 // Closing during a game only minimizes the window; closing during an update cancels it and keeps
 // the window open, so the user closes again once it stops.
 FormClosing+=delegate(object sender,FormClosingEventArgs e){if(running){e.Cancel=true;WindowState=FormWindowState.Minimized;}else if(busy){e.Cancel=true;if(cancellation!=null)cancellation.Cancel();}};
 RefreshServer();AcceptButton=play;}
 static RadioButton ServerChoice(Control parent,string text,int y){var e=new RadioButton{Text=text,Appearance=Appearance.Button,TextAlign=ContentAlignment.MiddleLeft,Location=new Point(18,y),Size=new Size(208,96),Padding=new Padding(12,8,8,8),FlatStyle=FlatStyle.Flat,BackColor=PanelColor,ForeColor=MutedColor,Cursor=Cursors.Hand,Font=new Font("Segoe UI",10)};e.FlatAppearance.BorderSize=1;e.FlatAppearance.BorderColor=Color.FromArgb(41,58,78);e.FlatAppearance.CheckedBackColor=Color.FromArgb(29,60,81);parent.Controls.Add(e);return e;}
 /// <summary>
 /// The port in the displayed address follows the selection: 25565 for beta, 25566 for industrial.
 /// </summary>
 void RefreshServer(){bool b=Selected=="beta";title.Text=b?"Minecraft Beta":"Industrial";description.Text=b?"Beta 1.7.3 · Классический мир, знакомый с первых блоков.\nРусский язык и OptiFine уже в сборке.":"Minecraft 1.4.7 · От первой печи до большого производства.\nIC2, BuildCraft, Forestry, GregTech и другие моды.";address.Text="owl-server.example:"+(b?"25565":"25566");beta.ForeColor=beta.Checked?TextColor:MutedColor;industrial.ForeColor=industrial.Checked?TextColor:MutedColor;}
 /// <summary>
 /// With manual set, the result and any error are shown to the user; the automatic check at startup
 /// changes only the button text.
 /// </summary>
 async Task CheckLauncher(bool manual){
  if(busy||running||checkingLauncher)return;checkingLauncher=true;launcherUpdate.Enabled=false;launcherUpdate.Text="Проверяем версию…";
  // A newer catalog launcher entry is kept in availableLauncher, switching the button to install
  // mode; the whole check is cut off after 15 seconds.
  try{using(var cts=new CancellationTokenSource(TimeSpan.FromSeconds(15)))using(var web=new WebTransport("https://owl-server.example/")){var catalog=await new Updater(web,null,Path.Combine(Settings.Folder,"trusted-catalog.json")).GetCatalog(cts.Token);availableLauncher=LauncherUpdate.Newer(catalog.launcher,LauncherUpdate.Current)?catalog.launcher:null;
   // The version is shown with three components, for example "до 1.2.4".
   launcherUpdate.Text=availableLauncher==null?"Лаунчер обновлён · проверить":"Обновить лаунчер\nдо "+new Version(availableLauncher.version).ToString(3);
   if(manual&&availableLauncher==null)MessageBox.Show(this,"Установлена свежая версия лаунчера.","BRITENEX Launcher");}}
  catch(Exception e){availableLauncher=null;launcherUpdate.Text="Повторить проверку версии";if(manual)ShowError(e);}
  finally{checkingLauncher=false;if(!IsDisposed)launcherUpdate.Enabled=!busy&&!running;}}
 /// <summary>
 /// Asks for confirmation, saves settings so they survive the restart, downloads the new launcher,
 /// starts the helper that replaces it, and closes this window.
 /// </summary>
 async Task InstallLauncher(){
  if(busy||running||checkingLauncher||availableLauncher==null)return;if(MessageBox.Show(this,"Скачать новую версию и перезапустить лаунчер?\nНастройки и игровые клиенты сохранятся.","Обновление лаунчера",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  cancellation=new CancellationTokenSource();SetBusy(true);status.Text="Скачиваем обновление лаунчера";detail.Text="Проверяем подпись каталога и SHA-256 файла";progress.Value=0;
  try{settings.Nickname=nickname.Text.Trim();settings.Server=Selected;settings.Save();
   // Progress reports byte counts per chunk; they are summed and shown in whole KB, so 5000 bytes
   // shows as 4. The cancellation test after Prepare keeps a late cancel from starting the helper.
   using(var web=new WebTransport("https://owl-server.example/")){long done=0;IProgress<int> report=new Progress<int>(n=>{done+=n;detail.Text="Скачано "+(done/1024)+" КБ · проверка SHA-256";});string path=await LauncherUpdate.Prepare(web,Settings.Folder,UpdateTrust.PublicKey(),Path.Combine(Settings.Folder,"trusted-catalog.json"),LauncherUpdate.Current,report.Report,cancellation.Token);cancellation.Token.ThrowIfCancellationRequested();LauncherUpdate.StartHelper(path);}
   // busy is cleared before Close so the FormClosing handler lets the window close instead of
   // cancelling.
   SetBusy(false);Close();}
  catch(OperationCanceledException){status.Text="Обновление лаунчера отменено";}
  catch(Exception e){status.Text="Лаунчер не обновлён";ShowError(e);} 
  finally{SetBusy(false);cancellation.Dispose();cancellation=null;}}
 /// <summary>
 /// The server id is captured before the request; a reply that arrives after the selection changed
 /// or the form closed is dropped, so it cannot overwrite the other server's status. A missing
 /// players or maxPlayers field or bad JSON falls into the catch and shows the status as
 /// unavailable.
 /// </summary>
 async Task LoadStatus(){string id=Selected;serverState.Text="Проверяем статус сервера…";try{using(var cts=new CancellationTokenSource(TimeSpan.FromSeconds(8)))using(var web=new WebTransport("https://owl-server.example/")){var bytes=await web.Read(id=="beta"?"api/minecraft.json":"api/industrial.json",16384,cts.Token);var data=Json.Parse<Dictionary<string,object>>(bytes);if(!IsDisposed&&id==Selected){bool online=data.ContainsKey("online")&&Convert.ToBoolean(data["online"]);serverState.Text=online?"● Онлайн · "+data["players"]+" / "+data["maxPlayers"]+" игроков":"● Сервер сейчас недоступен";}}}catch{if(!IsDisposed&&id==Selected)serverState.Text="Статус сервера недоступен";}}
 /// <summary>
 /// While busy or while the game runs, every input is locked and only Cancel is enabled, and only
 /// during busy.
 /// </summary>
 void SetBusy(bool value){launcherUpdate.Enabled=!value&&!running&&!checkingLauncher;busy=value;play.Enabled=!value&&!running;menu.Enabled=!value&&!running;nickname.Enabled=!value&&!running;beta.Enabled=!value&&!running;industrial.Enabled=!value&&!running;cancel.Enabled=value;play.Text=value?"Проверка и обновление…":"Играть  →";}
 /// <summary>
 /// Each server has its own client folder, for example InstallRoot\beta.
 /// </summary>
 string ClientRoot{get{return Path.Combine(settings.InstallRoot,Selected);}}
 /// <summary>
 /// If saving the confirmed settings fails, the error is shown and no repair runs; a repair request
 /// runs the update without launching the game.
 /// </summary>
 void OpenSettings(){using(var dialog=new SettingsForm(settings,ClientRoot)){if(dialog.ShowDialog(this)==DialogResult.OK){settings.Nickname=nickname.Text.Trim();settings.Server=Selected;try{settings.Save();}catch(Exception e){ShowError(e);return;}detail.Text="Память: "+settings.MemoryMB+" МБ · настройки сохранены";if(dialog.Repair)RunUpdate(false);}}}
 /// <summary>
 /// The full exception is appended to the log with a sortable timestamp; a logging failure is
 /// swallowed so the message box still appears.
 /// </summary>
 void ShowError(Exception ex){try{Directory.CreateDirectory(Settings.Folder);File.AppendAllText(Path.Combine(Settings.Folder,"launcher.log"),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine);}catch{}MessageBox.Show(this,ex.Message+"\n\nСведения — в журнале лаунчера.","BRITENEX Launcher",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 /// <summary>
 /// Updates the selected client and, when launch is set, starts it; a repair from settings skips
 /// the nickname check.
 /// </summary>
 async Task RunUpdate(bool launch){string nick="";if(busy||running)return;nick=nickname.Text.Trim();
  // The nickname must be 3 to 16 Latin letters, digits or underscores: "ab" is rejected and
  // "Owl_01" passes.
  if(launch&&!System.Text.RegularExpressions.Regex.IsMatch(nick,"^[A-Za-z0-9_]{3,16}$")){MessageBox.Show(this,"Введите ник: 3–16 латинских букв, цифр или подчёркиваний.","Никнейм",MessageBoxButtons.OK,MessageBoxIcon.Information);nickname.Focus();return;}
  settings.Nickname=nick;settings.Server=Selected;
  // Server id and folder are fixed before any await and used for the rest of the run.
  string id=Selected,root=ClientRoot;
  cancellation=new CancellationTokenSource();SetBusy(true);progress.Value=0;status.Text="Проверяем обновления…";detail.Text="Подключаемся к сайту BRITENEX";
  var watch=Stopwatch.StartNew();long previousDone=0;double lastTime=0;string phase="";bool started=false;
  // Progress posts arrive on the UI thread; Done 30 of Total 120 gives 250 of 1000, and an unknown
  // Total shows 0.
  var report=new Progress<UpdateProgress>(p=>{status.Text=p.Message;progress.Value=p.Total>0?(int)Math.Min(1000,p.Done*1000/p.Total):0;
   // Speed is measured over a window that restarts only after more than a second and is hidden for
   // the first 0.3 seconds; 10 MiB in 2 seconds shows "5.0 МБ/с". Entering the download phase
   // resets the window.
   if(p.Message=="Скачиваем обновление"){if(phase!=p.Message){previousDone=0;lastTime=watch.Elapsed.TotalSeconds;phase=p.Message;}double now=watch.Elapsed.TotalSeconds,seconds=now-lastTime;string speed=seconds>0.3?" · "+(((p.Done-previousDone)/1048576.0)/seconds).ToString("0.0")+" МБ/с":"";detail.Text=(p.Done/1048576.0).ToString("0.0")+" / "+(p.Total/1048576.0).ToString("0.0")+" МБ"+speed;if(seconds>1){previousDone=p.Done;lastTime=watch.Elapsed.TotalSeconds;}}
   else{phase=p.Message;detail.Text="Ваши миры и личные настройки сохраняются.";}});
  // The catalog must hold exactly one server with this id, otherwise Single throws and the run
  // ends as a failed preparation. The file update runs on the thread pool, Cancel is disabled
  // before the game starts, and started chooses which failure text is shown.
  try{settings.Save();ServerInfo selected;int downloaded;using(var web=new WebTransport("https://owl-server.example/")){var updater=new Updater(web,null,Path.Combine(Settings.Folder,"trusted-catalog.json"));var catalog=await updater.GetCatalog(cancellation.Token);selected=catalog.servers.Single(s=>s.id==id);downloaded=await Task.Run(()=>updater.Update(selected,root,report,cancellation.Token));}status.Text="Клиент готов · "+selected.version;progress.Value=1000;detail.Text=downloaded==0?"Все файлы актуальны. Ничего скачивать не понадобилось.":"Загружено файлов: "+downloaded;cancel.Enabled=false;if(launch){started=true;await Launch(id,root,nick);}}
  catch(OperationCanceledException){status.Text="Обновление отменено";detail.Text="Повторите запуск, когда будете готовы.";}catch(GameProcessException e){status.Text="Игра завершилась с ошибкой";detail.Text="Подробности — в журнале игры.";ShowError(e);}
  catch(Exception e){status.Text=started?"Не удалось запустить игру":"Не удалось подготовить клиент";detail.Text="Подробности — в журнале лаунчера.";ShowError(e);}
  finally{cancellation.Dispose();cancellation=null;SetBusy(false);}}
 /// <summary>
 /// Starts the prepared client, mirrors its output to a log, waits for exit, and throws
 /// GameProcessException when the exit does not count as expected.
 /// </summary>
 async Task Launch(string id,string root,string nick){
  var start=Game.StartInfo(id,root,nick,settings.MemoryMB,GameBootstrap.Prepare(Settings.Folder));
  // The Java executable is checked before anything is opened, so a missing runtime gives a clear
  // message instead of a process start error.
  if(!File.Exists(start.FileName))throw new FileNotFoundException("Java клиента не найдена. Запустите проверку файлов.");
  string logs=Path.Combine(root,"logs");Directory.CreateDirectory(logs);if(id=="beta")Directory.CreateDirectory(Path.Combine(root,@"data\.minecraft"));
  // Crash reports are recorded before the run so that only reports added or changed during this
  // run count.
  var exitState=new GameExitState();var reportsBefore=GameExitState.CrashReports(root,id);
  // The lock file is opened without sharing, so a second launcher starting the same client folder
  // fails here and reports that the game could not start; it is held until the game exits.
  using(var instanceLock=new FileStream(Path.Combine(root,".britenex-lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
  using(var stats=PlayerStats.Open(Settings.Folder,id,root))
  using(var log=new StreamWriter(Path.Combine(logs,"launcher-game.log"),false,new UTF8Encoding(false)))
  using(var process=new Process()){
   // Standard output and error share one handler; their events can come from different threads, so
   // the lock keeps log lines and exit-state updates from interleaving, and each line is flushed
   // at once.
   process.StartInfo=start;object gate=new object();DataReceivedEventHandler output=(sender,e)=>{if(e.Data!=null)lock(gate){log.WriteLine(e.Data);log.Flush();exitState.Observe(e.Data);}};process.OutputDataReceived+=output;process.ErrorDataReceived+=output;
   process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();
   running=true;cancel.Enabled=false;play.Text="Игра запущена";status.Text="Игра запущена · "+nick;detail.Text="Сервер: "+(id=="beta"?"Beta 1.7.3":"Industrial 1.4.7")+" · "+settings.MemoryMB+" МБ";
   if(settings.MinimizeOnLaunch)WindowState=FormWindowState.Minimized;
   // The wait runs off the UI thread so the window stays responsive; the finally restores the
   // window and clears running even if the wait throws.
   try{await Task.Run(()=>process.WaitForExit());}finally{running=false;WindowState=FormWindowState.Normal;}
   // A report counts as new when its key did not exist before or its value differs from the
   // earlier one.
   bool reported=GameExitState.CrashReports(root,id).Any(pair=>!reportsBefore.ContainsKey(pair.Key)||reportsBefore[pair.Key]!=pair.Value);
   // The exit state is read under the same lock the output handler uses.
   bool expected;lock(gate)expected=exitState.Expected(process.ExitCode,reported);
   // This exception is caught in RunUpdate, which shows the game error text.
   if(!expected)throw new GameProcessException("Minecraft завершился с кодом "+process.ExitCode+". Журнал: "+Path.Combine(logs,"launcher-game.log"));
   status.Text="До следующей игры";detail.Text="Клиент готов к повторному запуску.";
  }
 }
}}
