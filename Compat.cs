// Members that .NET 8 has and net48 lacks, and that the Polyfill package does not give (C# 14 extension members).
using System.Net.Mail;
namespace System.Windows.Forms{public enum HighDpiMode{Unaware,SystemAware,PerMonitor,PerMonitorV2,DpiUnawareGdiScaled}}
namespace System.Net.Http{public enum HttpRequestError{Unknown,NameResolutionError,ConnectionError,SecureConnectionError}}
static class Compat{
 extension(Application){public static bool SetHighDpiMode(HighDpiMode mode)=>false;}
 // net48 has no such title option; the description stays in the dialog.
 extension(FolderBrowserDialog dialog){public bool UseDescriptionForTitle{get=>false;set{}}}
 extension(MailAddress){public static bool TryCreate(string address,out MailAddress? result){try{result=new MailAddress(address);return true;}catch(FormatException){result=null;return false;}}}
 extension(Path){public static bool IsPathFullyQualified(string path)=>path.StartsWith(@"\\")||path.Length>2&&path[1]==':'&&path[2] is '\\' or '/'||Environment.OSVersion.Platform==PlatformID.Unix&&path.StartsWith("/");}
 // Mono writes the status into the message of EnsureSuccessStatusCode: "... 503 (Service Unavailable).".
 extension(HttpRequestException error){
  public System.Net.HttpStatusCode? StatusCode=>System.Text.RegularExpressions.Regex.Match(error.Message,@"\b([1-5]\d\d) \(") is {Success:true} m?(System.Net.HttpStatusCode)int.Parse(m.Groups[1].Value):null;
  public HttpRequestError HttpRequestError=>(error.InnerException as System.Net.WebException)?.Status switch{System.Net.WebExceptionStatus.NameResolutionFailure=>HttpRequestError.NameResolutionError,System.Net.WebExceptionStatus.SecureChannelFailure or System.Net.WebExceptionStatus.TrustFailure=>HttpRequestError.SecureConnectionError,_=>HttpRequestError.Unknown};
 }
}
