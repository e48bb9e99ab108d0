/*
 * Validates a portal pairing address and opens a loopback TCP listener on a port the OS picks. The
 * address fragment is then extended with that port and a random 32-byte state to form
 * VerificationUri. ReceiveAsync may run once per instance and accepts one connection at a time.
 * For each connection it parses a minimal HTTP/1.1 request, answers a CORS preflight or a JSON
 * POST, and passes a valid activation to the caller's callback. It returns only after a request
 * whose body echoes the pairing id, a well-formed receipt and the same state.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Obritra.Windows.Core; public sealed class AgentPairingReceiver:IDisposable{const string Portal="https://app.example",Route="/obritra/pairing";readonly TcpListener listener;readonly Guid pairingId;readonly byte[] state=RandomNumberGenerator.GetBytes(32);readonly string authority;int started;public Uri VerificationUri{get;}
/// <summary>
/// The fragment must hold exactly two '&amp;'-separated fields: one equal to "pairing=" plus the id
/// in D format, and one "claim=" field with a non-empty value. authority is later compared byte for
/// byte with the request's Host header, so requests naming "localhost" are refused.
/// </summary>
public AgentPairingReceiver(Uri portalUri,Guid pairingId){ArgumentNullException.ThrowIfNull(portalUri);if(!portalUri.IsAbsoluteUri||portalUri.GetLeftPart(UriPartial.Authority)!=Portal||portalUri.AbsolutePath!="/device/connect"||portalUri.Query.Length!=0||portalUri.Fragment.Length<2||pairingId==Guid.Empty)throw new InvalidDataException("Invalid pairing address.");this.pairingId=pairingId;var fragment=portalUri.Fragment[1..];var fields=fragment.Split('&');if(fields.Length!=2||!fields.Contains("pairing="+pairingId.ToString("D"),StringComparer.Ordinal)||!fields.Any(field=>field.StartsWith("claim=",StringComparison.Ordinal)&&field.Length>6))throw new InvalidDataException("Invalid pairing fragment.");listener=new(IPAddress.Loopback,0){ExclusiveAddressUse=true};listener.Start(8);var port=((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture);authority="127.0.0.1:"+port;var destination=new UriBuilder(portalUri);destination.Fragment=fragment+"&local_port="+port+"&local_state="+Base64Url.EncodeToString(state);VerificationUri=destination.Uri;}
public async Task ReceiveAsync(Func<AgentPairingActivation,CancellationToken,Task> accept,CancellationToken cancellationToken){
// The flag is never reset, so a second call throws even after the first has returned.
if(Interlocked.CompareExchange(ref started,1,0)!=0)throw new InvalidOperationException("Pairing receiver was already started.");
while(true){
using var client=await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
using var stream=client.GetStream();
// The ten-second limit covers both reading and answering one connection; linking keeps outer
// cancellation effective as well.
using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(10));
Request request;
// A stalled, reset or truncated connection (EndOfStreamException is an IOException) is dropped
// without a reply and the loop waits for the next client; once the caller's token is cancelled the
// exception propagates instead.
try{request=await ReadAsync(stream,timeout.Token).ConfigureAwait(false);}catch(Exception exception)when(exception is IOException or OperationCanceledException&&!cancellationToken.IsCancellationRequested){continue;}
// The callback runs before any response is written; if it throws, the exception leaves
// ReceiveAsync and the browser gets no reply.
if(request.Activation is{}activation)await accept(activation,cancellationToken).ConfigureAwait(false);
var status=request.Status;
// Cors is true only for the preflight answer and the accepted POST, so 400 and 403 replies carry
// no CORS headers.
var response=request.Cors?"HTTP/1.1 "+status+"\r\nAccess-Control-Allow-Origin: "+Portal+"\r\nAccess-Control-Allow-Methods: POST\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nVary: Origin\r\nCache-Control: no-store\r\nContent-Length: 0\r\nConnection: close\r\n\r\n":"HTTP/1.1 "+status+"\r\nContent-Length: 0\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
try{await stream.WriteAsync(Encoding.ASCII.GetBytes(response),timeout.Token).ConfigureAwait(false);}catch(Exception exception)when(exception is IOException or OperationCanceledException&&!cancellationToken.IsCancellationRequested){}
// Preflights and rejected requests loop back to accept; only an activation ends the method.
if(request.Activation is not null)return;
}}
sealed record Request(string Status,bool Cors=false,AgentPairingActivation? Activation=null);
/// <summary>
/// Reads into an 8 KB buffer until the blank line ending the headers appears; if the buffer fills
/// or the peer closes first, the request is answered with 400.
/// </summary>
async Task<Request> ReadAsync(NetworkStream stream,CancellationToken token){var buffer=new byte[8192];var used=0;var headerEnd=-1;
while(headerEnd<0&&used<buffer.Length){var read=await stream.ReadAsync(buffer.AsMemory(used),token).ConfigureAwait(false);if(read==0)break;used+=read;headerEnd=buffer.AsSpan(0,used).IndexOf("\r\n\r\n"u8);}
var bad=new Request("400 Bad Request");if(headerEnd<0)return bad;
var headerLines=Encoding.ASCII.GetString(buffer,0,headerEnd).Split("\r\n");
var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// Every header line needs a colon after at least one character, and a repeated header name
// (ignoring case) rejects the whole request.
foreach(var line in headerLines.Skip(1)){var separator=line.IndexOf(':',StringComparison.Ordinal);if(separator<=0||!fields.TryAdd(line[..separator],line[(separator+1)..].Trim()))return bad;}
// Origin and Host are checked before the method or path, so a missing or foreign value always
// yields 403.
if(fields.GetValueOrDefault("Host")!=authority||
fields.GetValueOrDefault("Origin")!=Portal)
return new Request("403 Forbidden");
if(fields.ContainsKey("Transfer-Encoding"))return bad;
if(headerLines[0]=="OPTIONS "+Route+" HTTP/1.1"&&fields.GetValueOrDefault("Access-Control-Request-Method")=="POST")
return new("204 No Content",true);
// NumberStyles.None rejects signs and whitespace, and the body must be 1 to 1024 bytes.
if(headerLines[0]!="POST "+Route+" HTTP/1.1"||!string.Equals(fields.GetValueOrDefault("Content-Type"),"application/json",StringComparison.OrdinalIgnoreCase)||!int.TryParse(fields.GetValueOrDefault("Content-Length"),NumberStyles.None,CultureInfo.InvariantCulture,out var length)||length is<1 or>1024)return bad;
// Body bytes already read with the headers are reused. For example, headerEnd 200, used 260 and
// length 100 give offset 204, carried 56, and 44 more bytes read; a carried count above length is
// rejected.
var offset=headerEnd+4;var carried=used-offset;if(carried>length)return bad;var body=new byte[length];buffer.AsSpan(offset,carried).CopyTo(body);await stream.ReadExactlyAsync(body.AsMemory(carried),token).ConfigureAwait(false);
// The object must have exactly three properties, and the state is compared in fixed time against
// the bytes generated at construction.
try{using var document=JsonDocument.Parse(body);var root=document.RootElement;if(root.ValueKind!=JsonValueKind.Object||root.EnumerateObject().Count()!=3||Text(root,"pairing_id")!=pairingId.ToString("D")||Text(root,"approval_receipt") is not {} receipt||!IsSecret(receipt,out _)||!IsSecret(Text(root,"local_state"),out var presentedState)||!CryptographicOperations.FixedTimeEquals(state,presentedState))return bad;return new("204 No Content",true,new AgentPairingActivation(pairingId,receipt));}
catch(JsonException){return bad;}}
static string? Text(JsonElement value,string field)=>value.TryGetProperty(field,out var text)&&text.ValueKind==JsonValueKind.String?text.GetString():null;
/// <summary>
/// 43 unpadded base64url characters hold exactly 32 bytes; re-encoding and comparing rejects
/// strings whose unused trailing bits are non-zero.
/// </summary>
internal static bool IsSecret(string? encoded,out byte[] bytes){bytes=new byte[32];return encoded?.Length==43&&Base64Url.IsValid(encoded)&&Base64Url.TryDecodeFromChars(encoded,bytes,out var count)&&count==bytes.Length&&Base64Url.EncodeToString(bytes)==encoded;}
public void Dispose()=>listener.Stop();}
