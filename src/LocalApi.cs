/*
 * Serves a token-guarded WebSocket endpoint on loopback. Accept admits connections while slots are
 * free, and Serve does the HTTP upgrade by hand and then answers each JSON text message through
 * the handler. The token is random for each instance and must be the whole query string. Disposing
 * cancels the shared source and stops the listener, which ends the accept loop and open
 * connections.
 */
using System;using System.Collections.Generic;using System.IO;using System.Net.Sockets;using System.Net.WebSockets;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Tasks;
namespace IxsaTra;
public sealed class LocalApi:IAsyncDisposable
{
 readonly Func<JsonElement,Task<object>> handler;
 readonly TcpListener listener;
 public int Port=>((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
 readonly CancellationTokenSource cancel=new();
 /// <summary>
 /// At most four connections are served at once; each Serve frees its slot in its finally block.
 /// </summary>
 readonly SemaphoreSlim capacity=new(4,4);
 /// <summary>
 /// Twenty-four random bytes, so 48 hex characters, new for each instance.
 /// </summary>
 public string Token{get;}=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
 public LocalApi(Func<JsonElement,Task<object>> handler,int port=22223){this.handler=handler;listener=new(System.Net.IPAddress.Loopback,port);}
 public void Start(){listener.Start();_=Accept();}
 /// <summary>
 /// When all slots are taken the new client is closed at once rather than queued; after disposal,
 /// cancellation or the socket error ends the loop quietly.
 /// </summary>
 async Task Accept(){try{while(!cancel.IsCancellationRequested){var client=await listener.AcceptTcpClientAsync(cancel.Token);if(!capacity.Wait(0)){client.Dispose();continue;}_=Serve(client);}}catch(OperationCanceledException){}catch(SocketException)when(cancel.IsCancellationRequested){}}
 async Task Serve(TcpClient client)
 {
  using(client){try
  {using var handshake=CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);handshake.CancelAfter(TimeSpan.FromSeconds(5));var stream=client.GetStream();var bytes=new List<byte>();var one=new byte[1];
   // Reads one byte at a time so nothing past the blank line ending the header is consumed before
   // the WebSocket takes the stream; reading stops at 8192 bytes, and after 5 seconds it is
   // cancelled.
   while(bytes.Count<8192){await stream.ReadExactlyAsync(one,handshake.Token);bytes.Add(one[0]);if(bytes.Count>=4&&bytes[^4]==13&&bytes[^3]==10&&bytes[^2]==13&&bytes[^1]==10)break;}
   // The first line must have three parts starting with GET, and the query must be exactly
   // "?token=" plus Token; anything else gets 403 and the connection closes.
   var lines=Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");var parts=lines[0].Split(' ');if(parts.Length!=3||parts[0]!="GET"||!Uri.TryCreate("http://127.0.0.1"+parts[1],UriKind.Absolute,out var uri)||uri.Query!="?token="+Token){await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"),cancel.Token);return;}
   // Without a key header or an exact "Upgrade: websocket" line the connection closes with no
   // reply.
   var key=Array.Find(lines,l=>l.StartsWith("Sec-WebSocket-Key:",StringComparison.OrdinalIgnoreCase))?.Split(':',2)[1].Trim();if(key is null||!Array.Exists(lines,l=>l.Equals("Upgrade: websocket",StringComparison.OrdinalIgnoreCase)))return;
   // The accept value is base64 of SHA-1 over the key joined with the fixed handshake GUID of the
   // WebSocket standard.
   var accept=Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "+accept+"\r\n\r\n"),cancel.Token);
   // Wraps the raw stream as the server side, with a 30-second keep-alive interval.
   using var ws=WebSocket.CreateFromStream(stream,true,null,TimeSpan.FromSeconds(30));var buffer=new byte[8192];
   while(ws.State==WebSocketState.Open&&!cancel.IsCancellationRequested)
   {
    using var body=new MemoryStream();WebSocketReceiveResult result;
    // Fragments are gathered until EndOfMessage; a binary frame or a message over 262144 bytes
    // throws and ends only this connection, while a close frame is answered before Serve returns.
    do{result=await ws.ReceiveAsync(new ArraySegment<byte>(buffer),cancel.Token);if(result.MessageType==WebSocketMessageType.Close){await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,"",cancel.Token);return;}if(result.MessageType!=WebSocketMessageType.Text||body.Length+result.Count>262144)throw new InvalidDataException("Mensaje fuera de límites");body.Write(buffer,0,result.Count);}while(!result.EndOfMessage);
    object response;
    // Handlers signal auth errors by NotSupportedException (401); any other failure becomes 400
    // and the connection stays open. Replies are {StatusCode, result}: string results as is, others as
    // JSON text.
    try{using var json=JsonDocument.Parse(body.ToArray());var reply=await handler(json.RootElement.Clone());response=new{StatusCode=200,result=reply as string??JsonSerializer.Serialize(reply)};}catch(NotSupportedException error){response=new{StatusCode=401,result=error.Message};}catch(Exception error){response=new{StatusCode=400,result=error.Message};}
    // Each request gets exactly one reply, sent before the next message is read.
    await ws.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(response)),WebSocketMessageType.Text,true,cancel.Token);
   }
  }
  catch(Exception) when(cancel.IsCancellationRequested){}
  catch(IOException){}
  catch(WebSocketException){}
  catch(InvalidDataException){}
  catch(OperationCanceledException){}
  finally{capacity.Release();}}
 }
 public ValueTask DisposeAsync(){cancel.Cancel();listener.Stop();return ValueTask.CompletedTask;}
}
