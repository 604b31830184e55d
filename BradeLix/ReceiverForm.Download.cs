/*
 * Runs one download of the selected delivery from the window and keeps the form's fields in step
 * with it. The cancellation field marks a run in progress. Pause and cancel both cancel its token,
 * and cancelRequested tells them apart. A successful run clears remoteDelivery, which
 * RetryDelivery reads as its success signal. On failure the delivery stays selected, and the error
 * code goes to the control agent for any retry.
 */
using Zalvilia;

namespace BradeLix;
public sealed partial class ReceiverForm{
/// <summary>
/// Downloads the selected delivery into the reception folder with the chosen number of connections.
/// Pause, cancel and close cancel the token; confirmed blocks stay for the next start. A failure is
/// classified, shown and reported to the panel with its note.
/// </summary>
async Task Download(){
 // A second start while a run is active, from the button, the timer or a remote retry, returns
 // without doing anything.
 if(cancellation!=null)return;
 if(credentials==null){await ActivateCinema();return;}
 if(remoteDelivery==null){status.Text="Elegí una entrega con Elegir DCP disponible.";return;}
 // The delivery and credentials are copied to locals before the first await, so later changes to
 // the fields don't affect this run.
 var d=remoteDelivery;var c=credentials;cancellation=new();var token=cancellation.Token;
 start.Enabled=false;pause.Enabled=true;cancelDownload.Enabled=true;
 Power.Hold();
 try{
  ReceptionDisk.Check(profile.DefaultFolder,profile.DestinationVolumeId);
  status.Text="Pidiendo la lista de archivos...";
  var manifest=await Remote.Manifest(c,d,token);
  // Only panel and HTTP errors in the start notice are swallowed. Any other exception still goes
  // to the failure handler.
  try{await Remote.Report(c,d,"Descargando",currentPercent,"",token);}catch(Exception x) when(x is RemoteException or HttpRequestException){Append("No se pudo avisar el inicio al laboratorio.");}
  // The Progress is created on the window's thread, so reports from worker threads update controls
  // there. For example, SecondsLeft 90 shows as 0:01:30.
  var progress=new Progress<Update>(u=>{currentPercent=(int)u.Percent;bar.Value=Math.Min(100,currentPercent);lastMessage=u.Message;status.Text=u.SecondsLeft>0?$"{u.Message} {u.Percent:N1} % · {u.MiBPerSecond:N1} MiB/s · quedan {TimeSpan.FromSeconds(Math.Round(u.SecondsLeft)):g}":$"{u.Message} {u.Percent:N1} %";});
  var result=await Receiver.Download(manifest,profile.DefaultFolder,int.Parse((string)parallel.SelectedItem),progress,token);
  // Success is queued before Flush, so the notice survives a panel that cannot be reached.
  Remote.QueueSuccess(d,manifest.Files.Count);control.ClearRecovery();remoteDelivery=null;deliveryPath.Text="";package.Text="Ningún paquete seleccionado";
  status.Text=lastMessage=$"Recibida y verificada: {manifest.Files.Count} archivos, {result.VerifiedAssets} recursos del PKL, en {result.Destination}.";Append(status.Text);
  try{if(!await Remote.Flush(c))status.Text+=" Aviso al laboratorio pendiente de conexión.";}catch{status.Text+=" Aviso al laboratorio pendiente de conexión.";}
 }
 catch(Exception) when(token.IsCancellationRequested){
  // A cancel runs FinishCancellation. A pause only keeps the checkpoint.
  if(cancelRequested){await FinishCancellation();cancelRequested=false;}
  else{status.Text=lastMessage="Descarga pausada. Los bloques confirmados se conservan.";Append(status.Text);}
 }
 catch(Exception x){
  var info=FailureInfo.From(x);status.Text=lastMessage=$"[{info.Code}] {info.Message}";Append(status.Text+" "+x.Message);control.Failure(d.Id,d.Generation,profile.DefaultFolder,profile.DestinationVolumeId,info.Code);
  try{await Remote.Report(c,d,"Error",currentPercent,info.Note(Application.ProductVersion.Split('+')[0]));}catch{Append("No se pudo avisar el error al laboratorio.");}
 }
 finally{Power.Release();cancellation.Dispose();cancellation=null;start.Enabled=true;pause.Enabled=false;cancelDownload.Enabled=remoteDelivery!=null&&!cancelRequested;if(closing)Close();}
}
}
