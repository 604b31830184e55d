/*
 * Maps an exception to a stable error code and a Spanish message by checking the exception and up
 * to seven inner exceptions against rules in fixed priority. Each rule looks at exception types,
 * message fragments, HTTP status, HTTP request error kind, WebException status or socket error
 * code. The first match wins, so disk and integrity rules take precedence over network ones.
 * Several network codes produced here, such as NETWORK_TIMEOUT or HTTP_503, are those
 * ControlAgent.Recoverable treats as retryable.
 */
namespace Zalvilia;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Net.Sockets;
public sealed class FailureInfo{
 public string Code{get;set;}="UNEXPECTED_ERROR";
 public string Message{get;set;}="La operación se interrumpió.";
 /// <summary>
 /// The timestamp uses the round-trip O format in UTC.
 /// </summary>
 public string Note(string version)=>$"[{Code}] {Message} · {System.DateTimeOffset.UtcNow:O} · Receptor {version}";
 public static FailureInfo From(System.Exception error){
  static FailureInfo F(string code,string message)=>new(){Code=code,Message=message};
  var chain=new List<System.Exception>();
  // At most eight exceptions are collected: the outer one plus seven inner levels.
  for(System.Exception? current=error;current is not null&&chain.Count<8;current=current.InnerException)chain.Add(current);
  bool any<T>()=>chain.Any(e=>e is T);
  // Matches a case-insensitive substring in any collected message.
  bool has(string text)=>chain.Any(e=>e.Message.IndexOf(text,System.StringComparison.OrdinalIgnoreCase)>=0);
  if(any<System.UnauthorizedAccessException>())return F("DISK_ACCESS_DENIED","Sin permisos de escritura en el destino.");
  // Only the low 16 bits of HResult are compared, ignoring the bits above them.
  if(has("Espacio libre insuficiente")||chain.Any(e=>((e.HResult&0xffff) is 28 or 112)))return F("DISK_FULL","Espacio libre insuficiente en el destino.");
  // This runs before the generic PKL rule because a message containing HASH PKL INCORRECTO would
  // also match PKL.
  if(has("HASH PKL INCORRECTO")||has("MD5"))return F("INTEGRITY_MISMATCH","La integridad de un archivo no coincide con el origen.");
  if(has("PKL")||has("AssetMap"))return F("DCP_VALIDATION_FAILED","No se pudo validar la estructura o integridad del DCP.");
  if(any<DriveNotFoundException>()||has("Conectá y seleccioná"))return F("DESTINATION_UNAVAILABLE","El disco de destino está ausente o cambió.");
  if(has("entrega cambió")||has("parcial ausente"))return F("RESUME_CONFLICT","El progreso guardado no coincide con esta entrega.");
  if(any<AuthenticationException>())return F("NETWORK_TLS","Falló la validación o negociación TLS.");
  var http=chain.OfType<HttpRequestException>().FirstOrDefault();
  // Any response status becomes its own code, for example 503 gives HTTP_503. Only the first
  // HttpRequestException in the chain is examined.
  if(http?.StatusCode is {} status)return F($"HTTP_{(int)status}",$"El servidor respondió HTTP {(int)status}.");
  if(http?.HttpRequestError is HttpRequestError.SecureConnectionError)return F("NETWORK_TLS","Falló la validación o negociación TLS.");
  if(http?.HttpRequestError is HttpRequestError.NameResolutionError)return F("NETWORK_DNS","No se pudo resolver el nombre del servidor.");
  var web=chain.OfType<System.Net.WebException>().FirstOrDefault();
  if(web?.Status is System.Net.WebExceptionStatus.SecureChannelFailure or System.Net.WebExceptionStatus.TrustFailure)return F("NETWORK_TLS","Falló la validación o negociación TLS.");
  if(web?.Status is System.Net.WebExceptionStatus.NameResolutionFailure)return F("NETWORK_DNS","No se pudo resolver el nombre del servidor.");
  // Cancellation is classified as a timeout, including TaskCanceledException, which derives from
  // OperationCanceledException.
  if(any<System.OperationCanceledException>()||any<System.TimeoutException>()||web?.Status is System.Net.WebExceptionStatus.Timeout)return F("NETWORK_TIMEOUT","Se agotó el tiempo de espera de la conexión.");
  var socket=chain.OfType<SocketException>().FirstOrDefault();
  if(socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)return F("NETWORK_DNS","No se pudo resolver el nombre del servidor.");
  if(socket?.SocketErrorCode is SocketError.ConnectionRefused)return F("NETWORK_REFUSED","El destino rechazó la conexión.");
  if(socket?.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.HostUnreachable)return F("NETWORK_UNREACHABLE","No hay una ruta de red disponible al servidor.");
  if(socket?.SocketErrorCode is SocketError.TimedOut)return F("NETWORK_TIMEOUT","Se agotó el tiempo de espera de la conexión.");
  // Catches network exceptions whose status or socket code matched no specific rule above.
  if(any<HttpRequestException>()||any<System.Net.WebException>()||socket is not null)return F("NETWORK_ERROR","Falló la comunicación con el servidor.");
  if(has("Respuesta incompleta"))return F("NETWORK_ERROR","La conexión terminó antes de completar el bloque.");
  if(any<InvalidDataException>())return F("INVALID_DATA","La respuesta no permite completar la recepción.");
  // IOException comes last among the typed rules, after its subclass DriveNotFoundException was
  // handled above.
  if(any<IOException>())return F("IO_ERROR","Falló la lectura o escritura de archivos.");
  return F("UNEXPECTED_ERROR","La operación se interrumpió; requiere revisión técnica.");
 }
}
