namespace Zalvilia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
/// <summary>
/// Receives a delivery in blocks over HTTP Range into a folder named after it. Each confirmed block
/// is recorded in a checkpoint beside the files, so pause, close, a crash or an update resume from
/// it. Every file is then checked against its MD5, and the DCP against its AssetMap and PKL hashes.
/// </summary>
public static class Receiver{
 /// <summary>
 /// Panel answers use lower-case or camelCase names; local files are written in camelCase.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};
 public const int BlockSize=8<<20;
 /// <summary>
 /// Writes to a temporary file and moves it over the target, so an interrupted save leaves the
 /// previous file intact.
 /// </summary>
 public static void Save<T>(string path,T value){var temporary=path+".tmp";File.WriteAllBytes(temporary,JsonSerializer.SerializeToUtf8Bytes(value,Json));File.Move(temporary,path,true);}
 /// <summary>
 /// Every file needs a relative name that stays inside the delivery folder, a size, an http(s)
 /// address and an MD5; names are unique regardless of case.
 /// </summary>
 public static Delivery ValidateDelivery(Delivery d){
  if(d.Id.Trim()==""||d.Files.Count==0)throw new InvalidDataException("Entrega inválida: no tiene archivos.");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var f in d.Files){
   var parts=f.Filename.Split('/','\\');
   if(f.Filename.Contains(':')||parts.Any(p=>p.Trim() is "" or "." or ".."||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0)||!names.Add(string.Join("/",parts)))throw new InvalidDataException("Entrega inválida: nombre de archivo no permitido.");
   if(f.Filesize<0||!System.Text.RegularExpressions.Regex.IsMatch(f.Md5,"^[0-9a-fA-F]{32}$")||!Uri.TryCreate(f.Downloadurl,UriKind.Absolute,out var address)||address.Scheme is not("http" or "https"))throw new InvalidDataException("Entrega inválida: faltan datos de un archivo.");
  }
  return d;
 }
 public static string Destination(Delivery d,string folder){var name=string.Concat((d.Title.Trim()==""?d.Id:d.Title).Trim().Select(c=>Path.GetInvalidFileNameChars().Contains(c)||c is ':' or '\\' or '/'?'_':c)).TrimEnd('.',' ');return Path.Combine(folder,name==""?"entrega":name);}
 static string Hash(HashAlgorithm algorithm,Stream data,bool base64=false){using(algorithm)using(data){var value=algorithm.ComputeHash(data);return base64?Convert.ToBase64String(value):BitConverter.ToString(value).Replace("-","");}}
 static int Blocks(DeliveryFile f)=>(int)((f.Filesize+BlockSize-1)/BlockSize);

 public static async Task<Result> Download(Delivery d,string folder,int connections,IProgress<Update> progress,CancellationToken ct){
  var full=Path.GetFullPath(folder);var root=Path.GetPathRoot(full);
  if(string.IsNullOrEmpty(root)||!Directory.Exists(root))throw new IOException("Conectá y seleccioná nuevamente la unidad de recepción.");
  var destination=Destination(d,full);Directory.CreateDirectory(destination);
  var checkpointPath=Path.Combine(destination,".recepcion.zalvilia.json");
  var signature=Hash(SHA256.Create(),new MemoryStream(Encoding.UTF8.GetBytes(d.Id+"\n"+string.Join("\n",d.Files.Select(f=>$"{f.Filename}|{f.Filesize}|{f.Md5.ToLowerInvariant()}")))));
  var checkpoint=File.Exists(checkpointPath)?JsonSerializer.Deserialize<Checkpoint>(File.ReadAllText(checkpointPath),Json)??new():new(){Signature=signature};
  if(checkpoint.Signature!=signature)throw new InvalidDataException("La entrega cambió desde que se guardó su progreso. Elegí otra carpeta de recepción.");
  string Local(DeliveryFile f)=>Path.Combine(destination,f.Filename.Replace('\\','/').Replace('/',Path.DirectorySeparatorChar));
  string Part(DeliveryFile f)=>Local(f)+".part";
  long Length(DeliveryFile f,int block)=>Math.Min(BlockSize,f.Filesize-(long)block*BlockSize);
  HashSet<int> Done(DeliveryFile f)=>checkpoint.Blocks.TryGetValue(f.Filename,out var set)?set:[];
  var pending=new List<DeliveryFile>();long remaining=0,session=0;
  foreach(var f in d.Files){
   var part=Part(f);
   // A file whose blocks are all confirmed and that is no longer partial was verified and moved in place.
   if(Done(f).Count==Blocks(f)&&File.Exists(Local(f))&&!File.Exists(part))continue;
   if(Done(f).Count>0&&!File.Exists(part))throw new IOException("Archivo parcial ausente. Elegí otra carpeta o pedí que se habilite nuevamente la entrega.");
   pending.Add(f);remaining+=f.Filesize-Done(f).Sum(b=>Length(f,b));
  }
  long total=d.Files.Sum(f=>f.Filesize);char separator=Path.DirectorySeparatorChar;
  var drive=DriveInfo.GetDrives().Where(x=>(full.TrimEnd(separator)+separator).StartsWith(x.Name.TrimEnd(separator)+separator,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Name.Length).LastOrDefault();
  if(drive!=null&&drive.AvailableFreeSpace<remaining)throw new IOException($"Espacio libre insuficiente: faltan {remaining/1e9:N2} GB y hay {drive.AvailableFreeSpace/1e9:N2} GB libres.");
  foreach(var f in pending.Where(f=>!File.Exists(Part(f)))){Directory.CreateDirectory(Path.GetDirectoryName(Local(f))!);using var created=new FileStream(Part(f),FileMode.Create);created.SetLength(f.Filesize);}
  var missing=pending.SelectMany(f=>Enumerable.Range(0,Blocks(f)).Where(b=>!Done(f).Contains(b)).Select(b=>(File:f,Block:b))).ToList();
  var clock=System.Diagnostics.Stopwatch.StartNew();var gate=new object();var lastReport=TimeSpan.Zero;
  void Report(string message,bool force=false){
   lock(gate){if(!force&&clock.Elapsed-lastReport<TimeSpan.FromMilliseconds(400))return;lastReport=clock.Elapsed;}
   var received=Interlocked.Read(ref session);var rate=received/Math.Max(clock.Elapsed.TotalSeconds,0.001);
   progress.Report(new(message,total==0?100:Math.Min(100,100.0*(total-remaining+received)/total),rate/1048576,rate>0?Math.Max(0,remaining-received)/rate:0));
  }
  Report($"Descargando con {connections} conexión(es)...",true);
  var queue=new ConcurrentQueue<(DeliveryFile File,int Block)>(missing);
  using var stop=CancellationTokenSource.CreateLinkedTokenSource(ct);
  using var client=new HttpClient(new HttpClientHandler{MaxConnectionsPerServer=Math.Max(1,connections)}){Timeout=TimeSpan.FromMinutes(5)};
  async Task Worker(){
   var buffer=new byte[BlockSize];
   try{
    while(queue.TryDequeue(out var item)){
     stop.Token.ThrowIfCancellationRequested();
     long offset=(long)item.Block*BlockSize;int length=(int)Length(item.File,item.Block);
     using(var request=new HttpRequestMessage(HttpMethod.Get,item.File.Downloadurl)){
      request.Headers.Range=new RangeHeaderValue(offset,offset+length-1);
      using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,stop.Token);response.EnsureSuccessStatusCode();
      if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent&&length!=item.File.Filesize)throw new InvalidDataException("El servidor no entregó el bloque pedido.");
      using var body=await response.Content.ReadAsStreamAsync();
      // A connection that closes early, with or without an error, leaves the block unconfirmed.
      try{int read=0;for(int n;read<length&&(n=await body.ReadAsync(buffer,read,length-read,stop.Token))>0;read+=n){Interlocked.Add(ref session,n);Report("Descargando...");}if(read<length)throw new EndOfStreamException();}
      catch(IOException e){throw new IOException("Respuesta incompleta: la conexión terminó antes de completar el bloque.",e);}
     }
     try{using var stream=new FileStream(Part(item.File),FileMode.Open,FileAccess.Write,FileShare.ReadWrite);stream.Position=offset;await stream.WriteAsync(buffer,0,length,stop.Token);stream.Flush(true);}
     catch(DirectoryNotFoundException e){throw new IOException("Conectá y seleccioná nuevamente la unidad de recepción.",e);}
     lock(gate){if(!checkpoint.Blocks.TryGetValue(item.File.Filename,out var set))checkpoint.Blocks[item.File.Filename]=set=[];set.Add(item.Block);Save(checkpointPath,checkpoint);}
    }
   }catch{stop.Cancel();throw;}
  }
  // Verification runs off the window's thread, so hashing large files never freezes it.
  await Task.WhenAll(Enumerable.Range(0,Math.Max(1,connections)).Select(_=>Task.Run(Worker))).ConfigureAwait(false);
  var downloadSeconds=clock.Elapsed.TotalSeconds;var verify=System.Diagnostics.Stopwatch.StartNew();
  foreach(var f in d.Files){
   var part=Part(f);if(!File.Exists(part))continue;
   ct.ThrowIfCancellationRequested();Report("Verificando MD5 de "+f.Filename+"...",true);
   // A file that does not match its MD5 loses its blocks, so the next attempt fetches it again.
   if(!Hash(MD5.Create(),File.OpenRead(part)).Equals(f.Md5,StringComparison.OrdinalIgnoreCase)){lock(gate){checkpoint.Blocks.Remove(f.Filename);Save(checkpointPath,checkpoint);}throw new InvalidDataException("MD5 incorrecto: "+f.Filename+". Se volverá a descargar.");}
   File.Move(part,Local(f),true);
  }
  Report("Verificando AssetMap y PKL...",true);
  var assets=VerifyDcp(destination,d.Files.Select(f=>f.Filename.Replace('\\','/')));
  File.Delete(checkpointPath);
  progress.Report(new("Entrega recibida y verificada.",100,0,0));
  return new(d.Id,connections,total,session,downloadSeconds,verify.Elapsed.TotalSeconds,assets,destination);
 }
 /// <summary>
 /// Every asset of the AssetMap must exist, and every asset of each packing list must match its
 /// SHA-1 hash. Returns the number of assets checked against a PKL.
 /// </summary>
 public static int VerifyDcp(string destination,IEnumerable<string> files){
  var name=files.FirstOrDefault(n=>Path.GetFileName(n).ToUpperInvariant() is "ASSETMAP" or "ASSETMAP.XML")??throw new InvalidDataException("AssetMap ausente en la entrega.");
  var folder=Path.GetDirectoryName(Path.Combine(destination,name))!;
  static IEnumerable<XElement> All(XContainer x,string name)=>x.Descendants().Where(e=>e.Name.LocalName==name);
  static string Value(XElement e,string name)=>All(e,name).FirstOrDefault()?.Value.Trim()??"";
  Dictionary<string,string> paths;List<string> lists;
  try{var map=XDocument.Load(Path.Combine(destination,name));var assets=All(map,"Asset").ToList();paths=assets.ToDictionary(a=>Value(a,"Id"),a=>Path.Combine(folder,Value(a,"Path")));lists=assets.Where(a=>Value(a,"PackingList").Equals("true",StringComparison.OrdinalIgnoreCase)).Select(a=>paths[Value(a,"Id")]).ToList();}
  catch(Exception e){throw new InvalidDataException("AssetMap ilegible.",e);}
  foreach(var path in paths.Values)if(!File.Exists(path))throw new InvalidDataException("AssetMap: falta "+Path.GetFileName(path)+".");
  if(lists.Count==0)throw new InvalidDataException("PKL ausente en la entrega.");
  int verified=0;
  foreach(var list in lists){
   List<(string Id,string Hash)> entries;
   try{entries=All(XDocument.Load(list),"Asset").Select(a=>(Value(a,"Id"),Value(a,"Hash"))).ToList();}catch(Exception e){throw new InvalidDataException("PKL ilegible.",e);}
   foreach(var (id,hash) in entries){
    if(!paths.TryGetValue(id,out var path))throw new InvalidDataException("PKL: un recurso no figura en el AssetMap.");
    if(Hash(SHA1.Create(),File.OpenRead(path),true)!=hash)throw new InvalidDataException("HASH PKL INCORRECTO: "+Path.GetFileName(path));
    verified++;
   }
  }
  return verified;
 }
}
