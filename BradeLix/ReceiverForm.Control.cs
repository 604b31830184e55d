using Zalvilia;

namespace BradeLix;
public sealed partial class ReceiverForm{
ControlAgent control=null!;
/// <summary>
/// Joins the remote-order agent to this receiver: it keeps its log beside perfil.json, reaches the
/// panel through the same path as every other request and is ticked by the minute timer while linked.
/// </summary>
void JoinControlAgent(){
 control=new ControlAgent(Path.GetDirectoryName(CinemaProfile.ProfilePath)!,body=>Remote.Call(credentials??throw new RemoteException("Sin vinculación."),body),()=>searching||cancellation!=null,RetryDelivery,Inspect,Append,classify:e=>FailureInfo.From(e).Code);
 polling.Tick+=async(_,_)=>{if(credentials!=null)await control.Tick();};
}
/// <summary>
/// Downloads the ticket's delivery and generation again, taking it from the panel's list when it is
/// no longer selected.
/// </summary>
async Task<ControlResult> RetryDelivery(RecoveryTicket t){
 if(credentials==null)return ControlResult.Failed("El receptor no está vinculado.");
 var d=remoteDelivery is {} selected&&selected.Id==t.Id&&selected.Generation==t.Generation?selected:(await Remote.List(credentials)).FirstOrDefault(x=>x.Id==t.Id&&x.Generation==t.Generation);
 if(d==null)return ControlResult.Obsolete("La entrega ya no está pendiente para este cine.");
 remoteDelivery=d;deliveryPath.Text="Entrega asignada a "+credentials.Cinema;package.Text=d.ToString();
 await Download();
 return remoteDelivery==null?ControlResult.Done("Entrega recibida y verificada."):ControlResult.Failed(lastMessage);
}
async Task<ControlResult> Inspect(string kind){
 if(kind=="refresh"){await SearchDeliveries(show:false);return ControlResult.Done(status.Text);}
 return ControlResult.Done($"Versión {Application.ProductVersion.Split('+')[0]} · {profile.CinemaName} · {(credentials==null?"Sin vincular":"Vinculado")} · Entrega {remoteDelivery?.ToString()??"ninguna"} · {currentPercent} % · {lastMessage}\n{log.Text.Substring(Math.Max(0,log.TextLength-700))}");
}
}
