/*
 * Links this receiver to a remote panel, lists the deliveries it offers, fetches their manifests
 * and reports download results back. Credentials are kept in an encrypted file beside the cinema
 * profile, and every request goes through Call, which limits where requests may go and turns error
 * replies into RemoteException. Results are first queued in a JSON file and sent by Flush, which
 * List runs before each listing. A queued report for a delivery's Id and Generation hides that
 * delivery from List, so a finished or cancelled download is not offered again.
 */
using System.IO; using System.Net; using System.Net.Http.Headers; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using Zalvilia;
namespace BradeLix; public sealed class NodeCredentials{public string Origin{get;set;}="";public string Gate{get;set;}="";public string Token{get;set;}="";public string Cinema{get;set;}="";}
/// <summary>
/// ToString shows size in decimal gigabytes, so 2,500,000,000 bytes prints as 2.50 GB with a
/// dot-decimal culture.
/// </summary>
public sealed class RemoteDelivery{public string Id{get;set;}="";public string Title{get;set;}="";public string Version{get;set;}="";public string Status{get;set;}="";public int Generation{get;set;}public long Bytes{get;set;}public override string ToString()=>$"{Title} · {Version} · {Bytes/1e9:N2} GB";}
/// <summary>
/// The defaults of Status "Recibida" and Percent 100 are what QueueSuccess relies on, since it sets
/// only Id, Generation and Note. Flush sets Sent only on cancellations.
/// </summary>
public sealed class PendingReport{public string Id{get;set;}="";public string Note{get;set;}="";public string Status{get;set;}="Recibida";public int Generation{get;set;}public int Percent{get;set;}=100;public bool Sent{get;set;}}
/// <summary>
/// Revoked marks replies that Flush sets aside in a separate file instead of retrying.
/// </summary>
public sealed class RemoteException(string message,bool revoked=false):Exception(message){public bool Revoked{get;}=revoked;}
public static class Remote
{
// ZALVILIA_GATEWAY points the receiver at another panel (the stand-in on 127.0.0.1 in tests and tries).
public static readonly string Gateway=Environment.GetEnvironmentVariable("ZALVILIA_GATEWAY")??"https://receivers.example",Origin="https://control.example";
static string Folder=>Path.GetDirectoryName(CinemaProfile.ProfilePath)!;static string CredentialsPath=>Path.Combine(Folder,"vinculacion.bin");static string ReportsPath=>Path.Combine(Folder,"reportes-pendientes.json");
/// <summary>
/// Any failure, whether a missing file, a failed decryption or bad JSON, yields null.
/// </summary>
public static NodeCredentials?Load(){try{return File.Exists(CredentialsPath)?JsonSerializer.Deserialize<NodeCredentials>(Protection.Unprotect(File.ReadAllBytes(CredentialsPath)),Receiver.Json):null;}catch{return null;}}
/// <summary>
/// Writing to a .tmp file and then moving it over the target means an interrupted write leaves the
/// previous credentials readable.
/// </summary>
public static void Save(NodeCredentials c){Directory.CreateDirectory(Folder);var bytes=Protection.Protect(JsonSerializer.SerializeToUtf8Bytes(c,Receiver.Json));var temporary=CredentialsPath+".tmp";File.WriteAllBytes(temporary,bytes);File.Move(temporary,CredentialsPath,true);}
/// <summary>
/// Redirects are refused, a non-success status throws HttpRequestException, and a reply without
/// "version" throws.
/// </summary>
public static async Task<string> LatestVersion(){using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20)};using var response=await client.GetAsync(Gateway+"/api/version");response.EnsureSuccessStatusCode();using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync());return document.RootElement.GetProperty("version").GetString()??"";}
/// <summary>
/// The new credentials carry only the gateway origin and no token, so the request has no bearer
/// header. Token and cinema are saved before returning.
/// </summary>
public static async Task<NodeCredentials>ActivateCode(string code,CinemaProfile profile){var c=new NodeCredentials{Origin=Gateway};var result=await Call(c,new{action="activateCode",code,nodeId=profile.NodeId,cinemaName=profile.CinemaName,email=profile.Email,phone=profile.Phone});c.Token=result.GetProperty("token").GetString()!;c.Cinema=result.GetProperty("cinema").GetString()!;Save(c);return c;}
public static Task UpdateProfile(NodeCredentials c,CinemaProfile p)=>Call(c,new{action="profile",email=p.Email,phone=p.Phone});
/// <summary>
/// Sends GET when body is null and a JSON POST otherwise, both to /api/node on the credential's
/// origin.
/// </summary>
internal static async Task<JsonElement>Call(NodeCredentials c,object?body=null,CancellationToken ct=default)
{
 // Only the two fixed origins are accepted, compared after trimming trailing slashes, so "X/"
 // matches "X".
 if(c.Origin.TrimEnd('/')!=Origin&&c.Origin.TrimEnd('/')!=Gateway)throw new InvalidDataException("Servidor de vinculación inválido.");
 using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(40)};
 using var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,c.Origin.TrimEnd('/')+"/api/node");
 // The Gate value is sent only to Origin, never to the gateway.
 if(c.Origin.TrimEnd('/')==Origin)request.Headers.Add("OAI-Sites-Authorization","Bearer "+c.Gate);
 if(c.Token!="")request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",c.Token);
 if(body!=null)request.Content=new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json");
 using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);var data=await response.Content.ReadAsByteArrayAsync(ct);
 // Bodies over 4 MiB (4,194,304 bytes) are rejected before parsing.
 if(data.Length>4_194_304)throw new RemoteException("Respuesta demasiado grande.");
 JsonElement value;
 // An empty or non-JSON body gives the same message whether or not the status was a success.
 try{value=JsonSerializer.Deserialize<JsonElement>(data);}
 catch{throw new RemoteException("El panel no está disponible. Intentá nuevamente.");}
 if(!response.IsSuccessStatusCode){
  var errorMessage=value.TryGetProperty("error",out var error)?error.GetString():"No se pudo consultar el panel.";
  // Error texts that mention certain service names are replaced by one fixed message. Otherwise
  // the server's "error" text is used, or a default when it is missing.
  var message=errorMessage!=null&&(errorMessage.Contains("Filemail",StringComparison.OrdinalIgnoreCase)||errorMessage.Contains("API",StringComparison.OrdinalIgnoreCase))?"No se pudo acceder a la película. Contactá a ZALVILIA.":errorMessage??"No se pudo consultar el panel.";
  // Revoked is set for 401 and 403, and for 409 only when the server text contains that phrase.
  throw new RemoteException(message,response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden||(response.StatusCode==HttpStatusCode.Conflict&&(errorMessage?.Contains("no está disponible")??false)));}
 return value;
}
/// <summary>
/// A match on both Id and Generation hides the delivery whatever the report's status or Sent flag,
/// so a newer generation of the same Id is shown again.
/// </summary>
public static bool Suppressed(RemoteDelivery d,IEnumerable<PendingReport>reports)=>reports.Any(p=>p.Id==d.Id&&p.Generation==d.Generation);
/// <summary>
/// The result of Flush is ignored here, but any exception it does not catch, such as a file error,
/// stops the listing.
/// </summary>
public static async Task<List<RemoteDelivery>>List(NodeCredentials c)
{ await Flush(c);var outer=await Call(c);var list=JsonSerializer.Deserialize<List<RemoteDelivery>>(outer.GetProperty("deliveries"),Receiver.Json)??[];var pending=ReadPending();return list.Where(x=>!Suppressed(x,pending)).ToList();}
/// <summary>
/// A null manifest throws InvalidDataException, and every other manifest must pass
/// Receiver.ValidateDelivery.
/// </summary>
public static async Task<Delivery>Manifest(NodeCredentials c,RemoteDelivery d,CancellationToken ct)
{var body=await Call(c,new{action="manifest",id=d.Id,generation=d.Generation},ct);return Receiver.ValidateDelivery(JsonSerializer.Deserialize<Delivery>(body,Receiver.Json)??throw new InvalidDataException("Entrega inválida."));}
public static async Task Report(NodeCredentials c,RemoteDelivery d,string status,int percent,string note="",CancellationToken ct=default)
{await Call(c,new{action="report",id=d.Id,generation=d.Generation,status,percent,note},ct);}
/// <summary>
/// A missing file gives an empty list, while malformed JSON throws.
/// </summary>
static List<PendingReport>ReadPending()=>File.Exists(ReportsPath)?JsonSerializer.Deserialize<List<PendingReport>>(File.ReadAllText(ReportsPath),Receiver.Json)??[]:[];
/// <summary>
/// Replaces any earlier report for this delivery and clamps the percent, so 130 becomes 100 and -5
/// becomes 0.
/// </summary>
public static void QueueCancellation(RemoteDelivery d,int percent)
{ Directory.CreateDirectory(Folder);var list=ReadPending();list.RemoveAll(x=>x.Id==d.Id&&x.Generation==d.Generation);list.Add(new PendingReport{Id=d.Id,Generation=d.Generation,Status="Cancelada",Percent=Math.Clamp(percent,0,100),Note="El cine canceló la descarga. Los archivos se conservan en su disco."});Receiver.Save(ReportsPath,list);}
public static void QueueSuccess(RemoteDelivery d,int count)
{
 Directory.CreateDirectory(Folder);var list=ReadPending();
 // A queued cancellation wins, and a later success for the same generation is dropped.
 if(list.Any(x=>x.Id==d.Id&&x.Generation==d.Generation&&x.Status=="Cancelada"))return;
 list.RemoveAll(x=>x.Id==d.Id&&x.Generation==d.Generation);
 list.Add(new PendingReport{Id=d.Id,Generation=d.Generation,Note=$"Integridad verificada: {count} archivos."});
 Receiver.Save(ReportsPath,list);
}
/// <summary>
/// Loops over a snapshot so entries can be removed while it runs, and saves after each report so
/// sent items are not re-sent after a crash. Successes are removed once sent, and cancellations
/// stay with Sent set so they keep hiding the delivery. Revoked reports are copied to the
/// unauthorized file and treated as done. Any other failure stops the loop and leaves the rest for
/// the next call. Returns true only when no failure happened and nothing unsent remains.
/// </summary>
public static async Task<bool>Flush(NodeCredentials c)
{ var allSent=true;var list=ReadPending();foreach(var p in list.Where(x=>!x.Sent).ToArray()){try{await Report(c,new RemoteDelivery{Id=p.Id,Generation=p.Generation},p.Status,p.Percent,p.Note);if(p.Status=="Cancelada")p.Sent=true;else list.Remove(p);Receiver.Save(ReportsPath,list);}catch(RemoteException exception)when(exception.Revoked){allSent=false;var blockedPath=Path.Combine(Folder,"reportes-no-autorizados.json");var blocked=File.Exists(blockedPath)?JsonSerializer.Deserialize<List<PendingReport>>(File.ReadAllText(blockedPath),Receiver.Json)??[]:[];blocked.Add(p);Receiver.Save(blockedPath,blocked);if(p.Status=="Cancelada")p.Sent=true;else list.Remove(p);Receiver.Save(ReportsPath,list);}catch(RemoteException){allSent=false;break;}catch(HttpRequestException){allSent=false;break;}catch(TaskCanceledException){allSent=false;break;}}return allSent&&!list.Any(x=>!x.Sent);
}
}
/// <summary>
/// Wraps the Windows DPAPI calls in crypt32, so these methods work only on Windows.
/// </summary>
static class Protection
{
[StructLayout(LayoutKind.Sequential)]struct Blob{public int Size;public nint Data;}
[DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool CryptProtectData(ref Blob input,string? description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);
[DllImport("crypt32.dll",SetLastError=true)]static extern bool CryptUnprotectData(ref Blob input,nint description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);
[DllImport("kernel32.dll")]static extern nint LocalFree(nint memory);
public static byte[] Protect(byte[] data)=>Convert(data,true);public static byte[] Unprotect(byte[] data)=>Convert(data,false);
/// <summary>
/// Copies the bytes into unmanaged memory for the call, then copies the output back. Both buffers
/// are freed in finally blocks, and a failed call throws Win32Exception built from the last error.
/// </summary>
static byte[] Convert(byte[] data,bool protect){var input=new Blob{Size=data.Length,Data=Marshal.AllocHGlobal(data.Length)};try{Marshal.Copy(data,0,input.Data,data.Length);if(!(protect?CryptProtectData(ref input,null,0,0,0,1,out var output):CryptUnprotectData(ref input,0,0,0,0,1,out output)))throw new System.ComponentModel.Win32Exception();try{var result=new byte[output.Size];Marshal.Copy(output.Data,result,0,result.Length);return result;}finally{LocalFree(output.Data);}}finally{Marshal.FreeHGlobal(input.Data);}}
}
/// <summary>
/// The Local\ prefix puts the kernel object name in the current session, and the user name keeps
/// each account's name separate.
/// </summary>
static class UpdateSignal { internal static string Name => @"Local\ZALVILIA-Update-"+Environment.UserName; }
