/*
 * Runs the desktop receiver for delivery packages: it links the PC to a cinema account, lists
 * pending deliveries and starts downloads into a chosen reception folder. Work is triggered in
 * three ways: by buttons, by a 60-second polling timer that asks the server at most once per daily
 * schedule, and at startup once the form is shown. Shared state is guarded by a few fields.
 * `searching` and `cancellation` stop a search or download from overlapping another, and
 * `remoteDelivery` holds the package currently selected or being downloaded. `exiting` and
 * `closing` decide whether closing the window hides it to the tray or actually shuts down, pausing
 * any running download first.
 */
using Zalvilia;
using System.Text.Json;
using System.Diagnostics;
using Microsoft.Win32;

namespace BradeLix;
public sealed partial class ReceiverForm:Form{
CinemaProfile profile;
/// <summary>
/// Null means the PC is not linked. Polling, automatic checks and hide-to-tray all depend on this
/// being non-null.
/// </summary>
NodeCredentials? credentials=Remote.Load();
RemoteDelivery? remoteDelivery;
/// <summary>
/// `notifiedDeliveries` remembers the last set of pending deliveries announced in the tray, so
/// repeated polls don't show the same balloon again.
/// </summary>
readonly Button search=new(){Text="Buscar DCP disponibles"}, open=new(){Text="Elegir DCP disponible"}, folder=new(){Text="Cambiar destino"}, start=new(){Text="Descargar / Continuar"}, pause=new(){Text="Pausar",Enabled=false}, settings=new(){Text="Datos del cine"}, cancelDownload=new(){Text="Cancelar descarga",Enabled=false}, exitProgram=new(){Text="Salir"}; readonly ComboBox parallel=new(){DropDownStyle=ComboBoxStyle.DropDownList}; readonly System.Windows.Forms.Timer polling=new(){Interval=60_000}; bool searching; string notifiedDeliveries=""; bool exiting;
/// <summary>
/// The named, manual-reset wait handle can be signalled from outside the form. The 500 ms timer
/// polls it without blocking the UI thread.
/// </summary>
readonly EventWaitHandle updateSignal=new(false,EventResetMode.ManualReset,UpdateSignal.Name); readonly System.Windows.Forms.Timer updateWatcher=new(){Interval=500};
readonly NotifyIcon tray=new(){Text="ZALVILIA EDELIVERY",Icon=Branding.Icon,Visible=true};
/// <summary>
/// Last known progress of the current delivery. It is reset to 0 whenever a new delivery is picked
/// and is sent along when a cancellation is queued.
/// </summary>
int currentPercent;
readonly TextBox deliveryPath=new(){ReadOnly=true}, folderPath=new(){ReadOnly=true},log=new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Visible=false}; readonly ProgressBar bar=new(); readonly Label linkStatus=new(),status=new(){Text="Abrí una entrega para comenzar."},cinema=new(),package=new(){Text="Ningún paquete seleccionado"}; readonly CheckBox diagnostics=new(){Text="Mostrar diagnóstico",AutoSize=true};
CancellationTokenSource? cancellation;bool closing;bool cancelRequested;string lastMessage="";
public ReceiverForm(CinemaProfile p){Icon=Branding.Icon;profile=p;
// On an external update signal, the form marks itself as exiting so it won't just hide to the
// tray. If a download is running it only cancels it, and the closing flag then drives the
// shutdown; otherwise it closes right away.
updateWatcher.Tick+=(_,_)=>{if(updateSignal.WaitOne(0)){updateWatcher.Stop();exiting=closing=true;polling.Stop();if(cancellation!=null)cancellation.Cancel();else Close();}};updateWatcher.Start();
Text="ZALVILIA EDELIVERY";ClientSize=new(920,755);MinimumSize=new(940,795);StartPosition=FormStartPosition.CenterScreen;Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(242,245,248);
var topBar=new Panel{BackColor=Color.White,Dock=DockStyle.Top,Height=32};Controls.Add(topBar);
var menu=new MenuStrip{BackColor=Color.White,Dock=DockStyle.Left,AutoSize=false,Width=125};var help=new ToolStripMenuItem("Ayuda");
var updates=new ToolStripMenuItem("Buscar actualizaciones");
updates.Click+=async(_,_)=>{
 updates.Enabled=false;
 try{
  string latest=await Remote.LatestVersion();
  // Drops any "+metadata" suffix so the version parses, e.g. "1.2.3+abc" becomes "1.2.3". Compared
  // with a published "1.3.0", this reports a newer version.
  string current=Application.ProductVersion.Split('+')[0];
  if(Version.TryParse(latest,out var latestVersion)&&Version.TryParse(current,out var currentVersion))
   MessageBox.Show(latestVersion>currentVersion?$"Hay una nueva versión ({latest}). Contactá a ZALVILIA desde el recuadro de soporte para recibirla.":$"Tenés la versión actual ({current}).","Actualizaciones");
  else MessageBox.Show("No se pudo leer la versión publicada.");
 }catch{MessageBox.Show("No se pudo consultar actualizaciones. Revisá la conexión o contactá a ZALVILIA.");}
 finally{updates.Enabled=true;}
};
var startup=new ToolStripMenuItem("Iniciar con Windows"){CheckOnClick=true};
// The checkbox reflects whether the per-user Run value exists, regardless of the path stored in
// it.
using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))startup.Checked=run?.GetValue("ZALVILIA eDelivery")!=null;
// The registered command adds --background, which makes the Shown handler hide the window at logon
// when the PC is linked. Unchecking uses DeleteValue with false, so a missing value doesn't throw.
startup.CheckedChanged+=(_,_)=>{try{using var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");if(startup.Checked)run.SetValue("ZALVILIA eDelivery",$"\"{Environment.ProcessPath}\" --background");else run.DeleteValue("ZALVILIA eDelivery",false);}catch{MessageBox.Show("No se pudo cambiar el inicio con Windows.");}};
help.DropDownItems.Add(startup); var exit=new ToolStripMenuItem("Salir");exit.Click+=(_,_)=>{exiting=true;Close();};
help.DropDownItems.Add(exit);
var trayMenu=new ContextMenuStrip();
 trayMenu.Items.Add("Abrir",null,(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();});
 trayMenu.Items.Add("Salir",null,(_,_)=>{exiting=true;Close();});
 tray.ContextMenuStrip=trayMenu;
tray.DoubleClick+=(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();};
var link=new ToolStripMenuItem("Vincular este cine");link.Click+=async(_,_)=>await ActivateCinema();help.DropDownItems.Add(link);
var about=new ToolStripMenuItem("Acerca de ZALVILIA EDELIVERY");about.Click+=(_,_)=>ShowAbout();help.DropDownItems.AddRange([updates,about]);menu.Items.Add(help);topBar.Controls.Add(menu);MainMenuStrip=menu;
var version=new Label{Text="Versión "+Application.ProductVersion.Split('+')[0],AutoSize=false,TextAlign=ContentAlignment.MiddleCenter};version.SetBounds(330,0,260,32);topBar.Controls.Add(version);
topBar.Resize+=(_,_)=>version.Left=(topBar.ClientSize.Width-version.Width)/2;
var header=new Panel{BackColor=Color.White};header.SetBounds(0,32,920,110);header.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;Controls.Add(header);
var logo=new PictureBox{Image=Brand.LoadLogo(),SizeMode=PictureBoxSizeMode.Zoom};logo.SetBounds(25,8,260,70);header.Controls.Add(logo);
var appName=new Label{Text="E-Delivery de DCP",ForeColor=Color.FromArgb(80,90,105),AutoSize=false,TextAlign=ContentAlignment.MiddleCenter};appName.SetBounds(25,81,260,22);header.Controls.Add(appName);
var cyan1=new Panel{BackColor=Color.FromArgb(0,178,207)};cyan1.SetBounds(25,78,260,1);header.Controls.Add(cyan1);
var cyan2=new Panel{BackColor=Color.FromArgb(0,178,207)};cyan2.SetBounds(25,105,260,1);header.Controls.Add(cyan2);
cinema.Font=new Font("Segoe UI",15,FontStyle.Bold);cinema.SetBounds(340,20,370,35);cinema.Text=profile.CinemaName;
header.Controls.Add(cinema);
linkStatus.Text=credentials==null?"Recepción de DCP · Sin vincular":"Recepción de DCP · Vinculado";
linkStatus.ForeColor=Color.FromArgb(90,100,115);linkStatus.SetBounds(340,62,370,28);header.Controls.Add(linkStatus);
settings.SetBounds(760,35,135,35);
header.Controls.Add(settings);
package.SetBounds(25,157,660,35);package.Font=new Font("Segoe UI",12,FontStyle.Bold);Controls.Add(package);
deliveryPath.SetBounds(25,202,650,30);open.SetBounds(690,199,205,36);
var folderLabel=new Label{Text="Carpeta de recepción"};folderLabel.SetBounds(25,252,500,25);
Controls.Add(folderLabel);
folderPath.SetBounds(25,282,650,30);folderPath.Text=profile.DefaultFolder;folder.SetBounds(690,279,205,36);
// Index 2 selects "4" connections. The automatic path resets to this same value before each
// download.
parallel.Items.AddRange(["1","2","4"]);parallel.SelectedIndex=2;parallel.SetBounds(135,335,60,30);
var connectionsLabel=new Label{Text="Conexiones:"};connectionsLabel.SetBounds(25,340,100,28);
start.SetBounds(215,330,230,43);start.BackColor=Color.FromArgb(0,178,207);start.ForeColor=Color.White;start.FlatStyle=FlatStyle.Flat;
pause.SetBounds(455,330,120,43);cancelDownload.SetBounds(585,330,195,43);exitProgram.SetBounds(790,330,105,43);
bar.SetBounds(25,390,870,25);bar.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
status.SetBounds(25,427,870,48);status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
diagnostics.CheckedChanged+=(_,_)=>log.Visible=diagnostics.Checked;
var support=new Panel{BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle};support.SetBounds(25,485,870,108);support.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
var supportTitle=new Label{Text="Soporte ZALVILIA",AutoSize=true,Font=new Font("Segoe UI",11,FontStyle.Bold)};supportTitle.SetBounds(15,10,250,25);
var supportName=new Label{Text="Martín Gómez",AutoSize=true};supportName.SetBounds(15,43,250,25);
var phone=new LinkLabel{Text="WhatsApp: +54 9 11 5555 0100",AutoSize=true};phone.SetBounds(300,15,350,25);
var email=new LinkLabel{Text="soporte@edelivery.example",AutoSize=true};email.SetBounds(300,48,350,25);
search.SetBounds(640,12,205,32);search.Click+=async(_,_)=>await SearchDeliveries();
var contactHint=new Label{Text="Contacto ZALVILIA",ForeColor=Color.FromArgb(90,100,115),AutoSize=true};contactHint.SetBounds(300,77,520,25);
phone.LinkClicked+=(_,_)=>OpenContact("https://wa.me/5491155550100");
email.LinkClicked+=(_,_)=>OpenContact("mailto:soporte@edelivery.example?subject=Soporte%20ZALVILIA%20EDELIVERY");
support.Controls.AddRange([supportTitle,supportName,phone,email,contactHint,search]);Controls.Add(support);
diagnostics.SetBounds(25,608,250,25);log.SetBounds(25,640,870,90);log.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
Controls.AddRange([deliveryPath,open,folderPath,folder,connectionsLabel,parallel,start,pause,cancelDownload,exitProgram,bar,status,diagnostics,log]);
open.Click+=async(_,_)=>await SearchDeliveries();
// The volume identity is read before anything changes. If saving fails, both the folder and the
// volume id are restored before rethrowing, so the profile never keeps half an update. Only IO and
// access errors reach the message box.
folder.Click+=(_,_)=>{using var dialog=new FolderBrowserDialog{Description="Elegí una carpeta de recepción; no una carpeta de ingesta automática.",UseDescriptionForTitle=true};if(dialog.ShowDialog()==DialogResult.OK){try{var old=profile.DefaultFolder;var oldVolume=profile.DestinationVolumeId;var volume=ReceptionDisk.Identity(dialog.SelectedPath);profile.DefaultFolder=dialog.SelectedPath;profile.DestinationVolumeId=volume;try{profile.Save();}catch{profile.DefaultFolder=old;profile.DestinationVolumeId=oldVolume;throw;}folderPath.Text=dialog.SelectedPath;}catch(Exception x) when(x is IOException or UnauthorizedAccessException){MessageBox.Show("No se pudo guardar el destino. Elegí nuevamente la carpeta.\n\n"+x.Message,"Carpeta de recepción");}}};
// Changes take effect locally first. The remote profile update is best-effort and only tried when
// linked. The header keeps showing the server's cinema name when one exists.
settings.Click+=async(_,_)=>{using var form=new ProfileForm(profile,false);if(form.ShowDialog()!=DialogResult.OK)return;profile=form.Profile;cinema.Text=credentials?.Cinema??profile.CinemaName;folderPath.Text=profile.DefaultFolder;if(credentials!=null){try{await Remote.UpdateProfile(credentials,profile);}catch{MessageBox.Show("Datos guardados en esta PC. No se pudo actualizar el contacto del laboratorio; volvé a guardar cuando haya conexión.");}}};
		// Pausing also persists the paused flag for automatic downloads, so the automatic loop
		// won't start the next candidate after this one stops.
		pause.Click+=(_,_)=>{PauseAutomaticDownloads();cancellation?.Cancel();pause.Enabled=false;status.Text="Pausando y conservando bloques confirmados...";};
		cancelDownload.Click+=async(_,_)=>await CancelCurrentDownload();
		exitProgram.Click+=(_,_)=>{exiting=true;Close();};
// Clears a previous pause before downloading. If that preference can't be saved, the download
// isn't started.
start.Click+=async(_,_)=>{profile.AutomaticDownloadsPaused=false;try{profile.Save();}catch(Exception x)when(x is IOException or UnauthorizedAccessException){MessageBox.Show("No se pudo guardar la preferencia de descarga. Revisá los permisos.");return;}await Download();};
// Polling skips a tick while a download or search is in progress, or while the PC is unlinked.
polling.Tick+=async(_,_)=>{if(cancellation==null&&!searching&&credentials!=null)await CheckScheduledDeliveries();};polling.Start();JoinControlAgent();
// A linked instance started with --background hides itself and checks right away; an unlinked one
// stays quiet instead of prompting. Closing by the user while linked only hides to the tray. While
// a download runs, the close is deferred and the download is cancelled first.
Shown+=async(_,_)=>{if(credentials!=null){cinema.Text=credentials.Cinema;if(Environment.GetCommandLineArgs().Contains("--background"))Hide();await CheckScheduledDeliveries();}else if(!Environment.GetCommandLineArgs().Contains("--background"))await ActivateCinema();};FormClosing+=(_,e)=>{if(!exiting&&credentials!=null&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();return;}if(cancellation!=null){e.Cancel=true;closing=true;cancellation.Cancel();status.Text="Pausando antes de cerrar...";}};}
/// <summary>
/// Relinking is refused during a download. The search button is disabled for the activation call,
/// and any selected delivery is dropped because it belonged to the previous link.
/// </summary>
async Task ActivateCinema(){if(cancellation!=null){MessageBox.Show("Pausá la descarga antes de cambiar la vinculación.");return;}using var activation=new ActivationForm();if(activation.ShowDialog(this)!=DialogResult.OK)return;search.Enabled=false;try{credentials=await Remote.ActivateCode(activation.Code,profile);
 profile.CinemaName=credentials.Cinema;profile.Save();cinema.Text=credentials.Cinema;linkStatus.Text="Recepción de DCP · Vinculado";
 remoteDelivery=null;MessageBox.Show("Cine vinculado. La activación ya fue utilizada.");await SearchDeliveries();}
catch(Exception x) when(x is RemoteException or InvalidDataException){MessageBox.Show(x.Message);}
catch{MessageBox.Show("No se pudo vincular la computadora. Revisá la conexión y pedí una nueva activación.");}
finally{search.Enabled=true;}}
async Task CheckScheduledDeliveries(){
 if(searching||cancellation!=null||credentials==null)return;
 // Only one automatic check runs per schedule period. The check time is recorded before searching,
 // so a failed search isn't retried until the next due time.
 if(!DailySchedule.IsDue(DateTimeOffset.UtcNow,profile.LastAutomaticCheckUtc,TimeZoneInfo.Local))return;
 profile.LastAutomaticCheckUtc=DateTimeOffset.UtcNow;
 // If the check time can't be saved, the search is skipped, to avoid searching on every tick
 // without a record.
 try{profile.Save();}catch(Exception x) when(x is IOException or UnauthorizedAccessException){Append("No se pudo guardar la fecha de consulta diaria.");return;}
 await SearchDeliveries(show:false);
}
/// <summary>
/// When unlinked, only an interactive search prompts for activation; a successful activation
/// searches again. An empty list clears a previously selected delivery so stale data isn't shown.
/// </summary>
async Task SearchDeliveries(bool show=true){if(searching||cancellation!=null)return;if(credentials==null){if(show)
 await ActivateCinema();return;}searching=true;search.Enabled=false;try{var list=await Remote.List(credentials);if(list.Count==0){if(remoteDelivery!=null){remoteDelivery=null;deliveryPath.Text="";package.Text="Ningún paquete pendiente";cancelDownload.Enabled=false;}status.Text="No hay DCP pendientes para este cine.";return;}
 // Silent mode, used by the schedule: it either downloads automatically or just notifies, and
 // never shows the picker.
 if(!show){
  if(profile.AutomaticDownloads&&!profile.AutomaticDownloadsPaused){
   // Candidates are processed in server order. The loop stops on shutdown or pause, and each
   // iteration first checks that the reception drive's root exists.
   foreach(var candidate in list){
    if(closing||exiting||profile.AutomaticDownloadsPaused)break;
    string? root=Path.GetPathRoot(profile.DefaultFolder);
    if(string.IsNullOrEmpty(root)||!Directory.Exists(root)){status.Text="Entrega pendiente: conectá la unidad de recepción.";NotifyPending(status.Text);return;}
    currentPercent=0;remoteDelivery=candidate;
    deliveryPath.Text="Entrega asignada a "+credentials.Cinema;
    package.Text=candidate.ToString();
    folderPath.Text=profile.DefaultFolder;
    parallel.SelectedIndex=2;
    await Download();
    // The loop moves to the next candidate only when Download leaves `remoteDelivery` null.
    // Otherwise it stops and keeps that delivery selected.
    if(remoteDelivery!=null)break;
   }
   return;
  }
  // Builds a key from id and generation, e.g. "7:1;9:2". The tray is only notified when this key
  // differs from the last one shown.
  string ids=string.Join(";",list.Select(x=>x.Id+":"+x.Generation));
  if(ids!=notifiedDeliveries){
   notifiedDeliveries=ids;
   NotifyPending($"Hay {list.Count} entrega(s) disponible(s). Abrí ZALVILIA para descargar.");
  }
  status.Text=profile.AutomaticDownloadsPaused?"Descargas automáticas pausadas. Presioná Descargar / Continuar para reanudar.":$"Hay {list.Count} entrega(s) disponible(s). Presioná Buscar DCP disponibles para elegir.";
  return;
 }
 // The list is non-empty here, so selecting index 0 is valid. Items are RemoteDelivery objects
 // displayed through ToString. Choosing one only selects it; the download waits for the start
 // button.
 using var f=new Form{Text="DCP disponibles · "+credentials.Cinema,ClientSize=new(760,330),StartPosition=FormStartPosition.CenterParent,Font=Font};var l=new ListBox{Dock=DockStyle.Fill};l.Items.AddRange(list.Cast<object>().ToArray());l.SelectedIndex=0;var ok=new Button{Text="Elegir entrega",Dock=DockStyle.Bottom,Height=40,DialogResult=DialogResult.OK};f.Controls.Add(l);f.Controls.Add(ok);f.AcceptButton=ok;if(f.ShowDialog(this)==DialogResult.OK&&l.SelectedItem is RemoteDelivery chosen){currentPercent=0;remoteDelivery=chosen;deliveryPath.Text="Entrega asignada a "+credentials.Cinema;package.Text=chosen.ToString();cancelDownload.Enabled=true;status.Text="Disponible. Confirmá el destino y comenzá la descarga.";}
}catch(Exception x){status.Text=x is RemoteException?x.Message:"No se pudo consultar el panel. Revisá la conexión y volvé a intentar.";}finally{searching=false;search.Enabled=true;}}
/// <summary>
/// The balloon is shown for 8000 ms.
/// </summary>
void NotifyPending(string message){tray.ShowBalloonTip(8000,"ZALVILIA EDELIVERY",message,ToolTipIcon.Info);}
void PauseAutomaticDownloads(){profile.AutomaticDownloadsPaused=true;try{profile.Save();}catch(Exception x) when(x is IOException or UnauthorizedAccessException){Append("No se pudo guardar la pausa automática.");}}
/// <summary>
/// `cancelRequested` blocks a second request while the first is still being handled.
/// </summary>
async Task CancelCurrentDownload(){
 if(remoteDelivery==null||cancelRequested)return;
 if(MessageBox.Show(this,"¿Cancelar esta descarga?\n\nLos archivos y el progreso se conservarán. Para volver a recibirla, ZALVILIA deberá habilitar la entrega nuevamente.","Cancelar descarga",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
 // The cancellation, with the current percent, is queued before any UI changes. If it can't be
 // persisted, nothing else changes and the delivery remains available.
 try{Remote.QueueCancellation(remoteDelivery,currentPercent);}
 catch(Exception x) when(x is IOException or UnauthorizedAccessException or JsonException){MessageBox.Show("No se pudo guardar la cancelación. La descarga sigue disponible; usá Pausar y contactá a ZALVILIA.");return;}
 cancelRequested=true;cancelDownload.Enabled=false;pause.Enabled=false;
 // While a download runs, only the token is cancelled. With no download running, the cancellation
 // is finished here and the flag is reset.
 if(cancellation!=null){status.Text="Cancelando descarga y conservando archivos...";cancellation.Cancel();}
 else{await FinishCancellation();cancelRequested=false;}
}
async Task FinishCancellation(){
 // Clears recovery state before the delivery is dropped. Files already on disk are left in place.
 control.ClearRecovery();remoteDelivery=null;deliveryPath.Text="";package.Text="Ningún paquete seleccionado";
 status.Text="Descarga cancelada. Los archivos y el progreso se conservan en el disco.";Append(status.Text);
 // Flush returning false and Flush throwing are both reported as a notice still pending, since the
 // queued cancellation stays queued.
 try{if(credentials is not null&&!await Remote.Flush(credentials))status.Text+=" Aviso al laboratorio pendiente de conexión.";}
 catch{status.Text+=" Aviso al laboratorio pendiente de conexión.";}
}
/// <summary>
/// The logo image is owned and disposed by this method, separately from the header logo.
/// </summary>
void ShowAbout(){using var f=new Form{Text="Acerca de",ClientSize=new(500,340),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,BackColor=Color.White,Font=Font};using var img=Brand.LoadLogo();var logo=new PictureBox{Image=img,SizeMode=PictureBoxSizeMode.Zoom};logo.SetBounds(80,18,340,90);
var text=new Label{Text="ZALVILIA EDELIVERY\r\nDistribución digital de DCP para Cines\r\n\r\nMartín Gómez\r\nWhatsApp: +54 9 11 5555 0100\r\nsoporte@edelivery.example",TextAlign=ContentAlignment.TopCenter};text.SetBounds(20,125,460,155);
var close=new Button{Text="Cerrar",DialogResult=DialogResult.OK};close.SetBounds(195,292,110,32);
f.Controls.AddRange([logo,text,close]);f.AcceptButton=close;f.CancelButton=close;f.ShowDialog(this);}
void OpenContact(string address){
 try{Process.Start(new ProcessStartInfo(address){UseShellExecute=true});}
 catch{MessageBox.Show("No se pudo abrir el contacto. Podés copiar el teléfono o correo del recuadro de soporte.","Soporte ZALVILIA");}
}
/// <summary>
/// Keeps the diagnostic log bounded. Once it passes 50,000 characters it is cleared entirely, not
/// trimmed, before the next timestamped line.
/// </summary>
void Append(string text){if(log.TextLength>50_000)log.Clear();log.AppendText($@"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");}
/// <summary>
/// Disposes the tray icon, timers and wait handle, plus images in PictureBoxes that sit directly
/// inside top-level panels (the header logo). These images came from Brand.LoadLogo and are not
/// disposed by the controls themselves.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){tray.Dispose();polling.Dispose();updateWatcher.Dispose();updateSignal.Dispose();foreach(var logo in Controls.OfType<Panel>().SelectMany(panel=>panel.Controls.OfType<PictureBox>()))logo.Image?.Dispose();}base.Dispose(disposing);}
}
