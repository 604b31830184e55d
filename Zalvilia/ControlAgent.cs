/*
 * Keeps a persisted control log for a receiver. After a recoverable delivery failure it schedules
 * automatic retries, and it polls a remote endpoint for one order at most every 30 minutes unless
 * forced. Each order runs in the background and its outcome is reported back. All state lives in
 * one ControlState stored in control-remoto.json and saved after each change, so receipts and the
 * recovery ticket survive restarts. Tick drives everything, Failure records errors reported from
 * outside, and Execute and AutoRetry clear the shared executing flag when they end. Receipts not
 * yet sent are resent before each poll, so a result still arrives after a failed send.
 */
namespace Zalvilia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
public sealed class RecoveryTicket{public string Id{get;set;}="";public string Path{get;set;}="";public string Volume{get;set;}="";public string Code{get;set;}="";public int Generation{get;set;}public int Attempts{get;set;}public DateTimeOffset? NextAt{get;set;}}
public sealed class ControlOrder{public string Id{get;set;}="";public string Kind{get;set;}="";public string DeliveryId{get;set;}="";public int Generation{get;set;}public DateTimeOffset Expires{get;set;}}
public sealed class ControlReceipt{public string Id{get;set;}="";public string Status{get;set;}="accepted";public string Result{get;set;}="";public bool Sent{get;set;}}
public sealed class ControlState{public DateTimeOffset? LastPoll{get;set;}public RecoveryTicket? Recovery{get;set;}public List<ControlReceipt> Receipts{get;set;}=new();}
public sealed class ControlResult{
 public string Status{get;set;}="completed";
 public string Message{get;set;}="";
 public static ControlResult Done(string message)=>new(){Message=message};
 public static ControlResult Failed(string message)=>new(){Status="failed",Message=message};
 public static ControlResult Obsolete(string message)=>new(){Status="obsolete",Message=message};
}
public sealed class ControlAgent{
 readonly string path;
 readonly Func<object,Task<System.Text.Json.JsonElement>> call;
 readonly Func<bool> busy;
 readonly Func<RecoveryTicket,Task<ControlResult>> retry;
 readonly Func<string,Task<ControlResult>> inspect;
 readonly Action<string> log;
 readonly Func<Exception,string>? classify;
 readonly Func<DateTimeOffset> clock;
 /// <summary>
 /// ticking blocks overlapping Tick calls, and executing allows one order or automatic retry at a
 /// time. healthy becomes false when the log cannot be read, which turns Tick, Failure and
 /// ClearRecovery into no-ops.
 /// </summary>
 ControlState state;bool ticking,executing,healthy=true;
 public ControlAgent(string folder,Func<object,Task<System.Text.Json.JsonElement>> call,Func<bool> busy,Func<RecoveryTicket,Task<ControlResult>> retry,Func<string,Task<ControlResult>> inspect,Action<string> log,Func<DateTimeOffset>? clock=null,
  Func<Exception,string>? classify=null){
  path=Path.Combine(folder,"control-remoto.json");this.call=call;this.busy=busy;this.retry=retry;this.inspect=inspect;this.log=log;
  this.classify=classify;this.clock=clock??(()=>DateTimeOffset.UtcNow);
  // An unreadable file, or one that deserializes to null, disables the agent instead of starting
  // an empty log, since an empty log would accept already handled order ids again. Returning early
  // also leaves the file unwritten.
  try{state=!File.Exists(path)?new():JsonSerializer.Deserialize<ControlState>(File.ReadAllText(path),Receiver.Json)??throw new InvalidDataException();}
  catch{state=new();healthy=false;log("El registro de órdenes necesita revisión. Control remoto desactivado para evitar repetir una orden.");return;}
  // Receipts still marked accepted were interrupted by a restart. They become failed and unsent so
  // the failure gets reported, and their ids stay in the log so the order is not run again.
  foreach(var r in state.Receipts.Where(r=>r.Status=="accepted")){r.Status="failed";r.Result="El receptor se reinició durante la orden. El progreso se conserva; la orden no se repite.";r.Sent=false;}
  Save();
 }
 void Save(){Directory.CreateDirectory(Path.GetDirectoryName(path)!);Receiver.Save(path,state);}
 public bool Executing=>executing;
 public RecoveryTicket? Recovery=>state.Recovery;
 public void ClearRecovery(){if(!healthy)return;state.Recovery=null;Save();}

 /// <summary>
 /// Any code outside this list gets no automatic retry schedule from Failure.
 /// </summary>
 public static bool Recoverable(string code)=>code is "NETWORK_ERROR" or "NETWORK_DNS" or "NETWORK_REFUSED" or "NETWORK_TIMEOUT" or "NETWORK_UNREACHABLE" or "HTTP_429" or "HTTP_500" or "HTTP_502" or "HTTP_503" or "HTTP_504";
 public void Failure(string id,int generation,string folder,string volume,string code){
  if(!healthy)return;
  // The ticket is reused only for the same id, generation, folder and volume, so Attempts
  // accumulates across failures of one delivery. Any mismatch starts a fresh ticket at zero
  // attempts.
  var t=state.Recovery;if(t is null||t.Id!=id||t.Generation!=generation||t.Path!=folder||t.Volume!=volume)t=new(){Id=id,Generation=generation,Path=folder,Volume=volume};
  // Backoff is indexed by attempts already made: 0 gives now plus 1 minute, 1 gives 5 and 2 gives
  // 15. At 3 attempts, or for a non-recoverable code, NextAt is null and nothing is scheduled.
  t.Code=code;t.NextAt=Recoverable(code)&&t.Attempts<3?clock().AddMinutes(new[]{1,5,15}[t.Attempts]):null;
  state.Recovery=t;Save();
  if(t.NextAt!=null)log($"Esperando reintento automático {t.Attempts+1}/3.");
 }

 public async Task Tick(bool force=false){
  if(!healthy||ticking||executing||busy())return;ticking=true;
  try{
   // The attempt is counted, NextAt cleared and the state saved before starting, so a restart
   // during the retry does not launch it again. AutoRetry is not awaited.
   if(!executing&&!busy()&&state.Recovery?.NextAt is DateTimeOffset due&&due<=clock()){var t=state.Recovery!;t.Attempts++;t.NextAt=null;Save();executing=true;_=AutoRetry(t);}
   // Polling waits 30 minutes after LastPoll. If LastPoll lies in the future, clock()>=last is
   // false and polling goes ahead.
   if(!force&&state.LastPoll is DateTimeOffset last&&clock()>=last&&clock()-last<TimeSpan.FromMinutes(30))return;
   state.LastPoll=clock();Save();
   // The first failed resend ends this tick before polling, leaving the remaining receipts queued.
   foreach(var r in state.Receipts.Where(r=>!r.Sent).ToArray()){try{await Send(r);}catch{return;}}
   var response=await call(new{intent="controlPoll"});
   if(!response.TryGetProperty("command",out var command)||command.ValueKind==JsonValueKind.Null)return;
   ControlOrder order=JsonSerializer.Deserialize<ControlOrder>(command,Receiver.Json)??throw new InvalidDataException("Orden inválida.");
   // Ids must be 1 to 80 characters, and only three kinds are accepted; anything else is logged as
   // a failed poll.
   if(order.Id.Length>80||order.Id.Length<1||order.Kind is not("retry" or "refresh" or "diagnostic"))throw new InvalidDataException("Orden inválida.");
   var known=state.Receipts.FirstOrDefault(r=>r.Id==order.Id);
   // A known id means the order was delivered again, so its stored receipt is resent instead of
   // running it twice.
   if(known is not null){await Send(known);return;}
   // An expired order never runs; Finish stores and sends an obsolete receipt for it.
   if(order.Expires<=clock()){await Finish(new(){Id=order.Id},ControlResult.Obsolete("La orden venció."));return;}
   // Nothing is stored for the order here.
   if(executing||busy())return;
   var receipt=new ControlReceipt{Id=order.Id,Result="Orden recibida por el receptor."};
   // Only the newest 100 receipts are kept; with 101, Skip(1) drops the oldest. Saving before
   // Execute lets a restart mark this receipt failed.
   state.Receipts.Add(receipt);state.Receipts=state.Receipts.Skip(Math.Max(0,state.Receipts.Count-100)).ToList();Save();
   executing=true;_=Execute(order,receipt);
  }catch{log("No se pudieron consultar las órdenes. Se reintentará en la próxima consulta.");}
  finally{ticking=false;}
 }
 /// <summary>
 /// Sent is set only after call returns, so an exception leaves the receipt queued for resending.
 /// </summary>
 async Task Send(ControlReceipt r){await call(new{intent="controlResult",id=r.Id,status=r.Status,result=r.Result});r.Sent=true;Save();}
 async Task Finish(ControlReceipt r,ControlResult result){
  // Messages are cut to 1000 characters, and Sent is reset so the new outcome is sent even if the
  // accepted receipt already was.
  r.Status=result.Status;r.Result=result.Message.Length>1000?result.Message[..1000]:result.Message;r.Sent=false;
  // Expired orders arrive here with a receipt not yet in the log.
  if(!state.Receipts.Any(x=>x.Id==r.Id))state.Receipts.Add(r);
  Save();
  try{await Send(r);}catch{log("Resultado de la orden conservado; pendiente de envío.");}
 }
 async Task Execute(ControlOrder order,ControlReceipt receipt){
  try{
   // A failed acknowledgement is ignored; the receipt stays unsent and is resent on a later tick.
   try{await Send(receipt);}catch{}
   ControlResult result;
   if(order.Kind=="retry"){
    var recovery=state.Recovery;
    // The retry runs only if the current ticket matches the order's delivery id and generation.
    result=recovery is null||recovery.Id!=order.DeliveryId||recovery.Generation!=order.Generation
     ?ControlResult.Obsolete("No hay un error local de esta entrega; pudo continuar, terminar o ser pausada por el operador.")
     :await retry(recovery);
   }else result=await inspect(order.Kind);
   await Finish(receipt,result);
  }catch{await Finish(receipt,ControlResult.Failed("La orden no pudo completarse. Revisá el diagnóstico del receptor."));}
  finally{executing=false;}
 }
 async Task AutoRetry(RecoveryTicket t){
  try{var result=await retry(t);log(result.Message);}
  catch(Exception error){
   // Without a classifier every exception maps to UNEXPECTED_ERROR, which Recoverable rejects.
   string code=classify?.Invoke(error)??"UNEXPECTED_ERROR";
   // The failure is recorded only if this ticket is still current. Failure then reuses it, so the
   // incremented Attempts picks the next backoff.
   if(state.Recovery==t){Failure(t.Id,t.Generation,t.Path,t.Volume,code);log($"[{code}] No se pudo iniciar el reintento." + (t.NextAt is null?" Se conserva el progreso; requiere revisión.":" Se volverá a intentar automáticamente."));}
  }finally{executing=false;}
 }
}
