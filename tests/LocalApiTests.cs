/*
 * Starts a LocalApi with a stub handler and talks to it over a WebSocket, checking status codes,
 * results and token rejection.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;
namespace IxsaTra.Tests;
public class LocalApiTests
{
 /// <summary>
 /// Each action maps to a result or to one of the two exceptions the API turns into status codes.
 /// </summary>
 static Task<object> Handler(JsonElement request)=>request.GetProperty("action").GetString() switch
 {
  "list"=>Task.FromResult<object>(new[]{new{serial="S1"}}),
  "text"=>Task.FromResult<object>("OK"),
  "auth"=>throw new NotSupportedException("sin autorizar"),
  var other=>throw new ArgumentException("Acción desconocida: "+other)
 };
 [Fact] public async Task RepliesWithStatusCodeAndResult()
 {
  await using var api=new LocalApi(Handler,0);api.Start();
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));using var client=new ClientWebSocket();
  await client.ConnectAsync(new Uri($"ws://127.0.0.1:{api.Port}/?token={api.Token}"),timeout.Token);
  async Task<(int,string)> Ask(string json)
  {
   await client.SendAsync(Encoding.UTF8.GetBytes(json),WebSocketMessageType.Text,true,timeout.Token);
   var buffer=new byte[4096];var received=await client.ReceiveAsync(buffer,timeout.Token);
   using var reply=JsonDocument.Parse(buffer.AsMemory(0,received.Count));
   // result arrives as a string, so a list comes back as JSON text.
   return (reply.RootElement.GetProperty("StatusCode").GetInt32(),reply.RootElement.GetProperty("result").GetString()!);
  }
  Assert.Equal((200,"[{\"serial\":\"S1\"}]"),await Ask("{\"action\":\"list\"}"));
  Assert.Equal((200,"OK"),await Ask("{\"action\":\"text\"}"));
  Assert.Equal((401,"sin autorizar"),await Ask("{\"action\":\"auth\"}"));
  Assert.Equal((400,"Acción desconocida: x"),await Ask("{\"action\":\"x\"}"));
  // An error reply leaves the connection usable.
  Assert.Equal(200,(await Ask("{\"action\":\"text\"}")).Item1);
  using var wrong=new ClientWebSocket();
  // A wrong token fails at the handshake with 403.
  Assert.Contains("403",(await Assert.ThrowsAsync<WebSocketException>(()=>wrong.ConnectAsync(new Uri($"ws://127.0.0.1:{api.Port}/?token=wrong"),timeout.Token))).Message);
 }
}
