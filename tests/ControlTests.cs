/*
 * Checks the byte layout of control packets, read back big-endian, and how macro steps are read
 * and validated.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Xunit;
namespace IxsaTra.Tests;
public class ControlTests
{
 static int Int(byte[] b,int at)=>BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at));
 static int Short(byte[] b,int at)=>BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
 [Fact] public void KeyPackets()
 {
  var down=ControlProtocol.Key(187,true);var up=ControlProtocol.Key(187,false);
  // A key packet is 14 bytes: type 0, an action byte of 0 for down and 1 for up, and the key code
  // at offset 2.
  Assert.Equal((14,0,0,187),(down.Length,down[0],down[1],Int(down,2)));Assert.Equal(1,up[1]);
  Assert.Throws<ArgumentOutOfRangeException>(()=>ControlProtocol.Key(301,true));Assert.Throws<ArgumentOutOfRangeException>(()=>ControlProtocol.Key(-1,true));
 }
 [Fact] public void TouchPackets()
 {
  var down=ControlProtocol.Touch(0,.5,.5,1080,1920);
  // 0.5 of 1080×1920 puts x = 540 and y = 960 at offsets 10 and 14. Width and height sit at 18 and
  // 20, and pressure 0xffff at 22.
  Assert.Equal((32,2,0,540,960,1080,1920,0xffff,1,1),(down.Length,down[0],down[1],Int(down,10),Int(down,14),Short(down,18),Short(down,20),Short(down,22),Int(down,24),Int(down,28)));
  // Coordinates are clamped: 1.5 of width 100 gives 99, and −1 gives 0.
  var move=ControlProtocol.Touch(2,1.5,-1,100,200);Assert.Equal((99,0,0,1),(Int(move,10),Int(move,14),Int(move,24),Int(move,28)));
  var up=ControlProtocol.Touch(1,0,0,100,200);Assert.Equal((0,1,0),(Short(up,22),Int(up,24),Int(up,28)));
  // Rejected inputs include an unknown action, NaN or infinite coordinates, a zero width and a
  // height over 65535.
  foreach(var bad in new Action[]{()=>ControlProtocol.Touch(3,0,0,1,1),()=>ControlProtocol.Touch(0,double.NaN,0,1,1),()=>ControlProtocol.Touch(0,0,double.PositiveInfinity,1,1),()=>ControlProtocol.Touch(0,0,0,0,1),()=>ControlProtocol.Touch(0,0,0,1,65536)})Assert.Throws<ArgumentException>(bad);
 }
 [Fact] public void TextAndPowerPackets()
 {
  var text=ControlProtocol.Clipboard("año");
  // "año" is 4 UTF-8 bytes. The length sits at offset 10 and the text starts at 14.
  Assert.Equal((9,1,4),(text[0],text[9],Int(text,10)));Assert.Equal("año",System.Text.Encoding.UTF8.GetString(text,14,4));
  Assert.Equal(14+200000,ControlProtocol.Clipboard(new string('a',200000)).Length);
  // 100001 'ñ' make 200002 UTF-8 bytes and are rejected, while 200000 ASCII bytes pass.
  Assert.Throws<ArgumentException>(()=>ControlProtocol.Clipboard(new string('ñ',100001)));
  Assert.Equal([10,1],ControlProtocol.Power(true));Assert.Equal([10,0],ControlProtocol.Power(false));
 }
 [Fact] public void MacroStepsReadAndValidate()
 {
  var steps=JsonSerializer.Deserialize<List<MacroStep>>("[{\"action\":\"tap\",\"x\":0.5,\"y\":0.25},{\"action\":\"key\",\"key\":4,\"milliseconds\":0}]",new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
  steps.ForEach(s=>s.Validate());
  // Milliseconds defaults to 350 when the JSON leaves it out.
  Assert.Equal(("tap",.5,.25,350,4,0),(steps[0].Action,steps[0].X,steps[0].Y,steps[0].Milliseconds,steps[1].Key,steps[1].Milliseconds));
  foreach(var bad in new[]{new MacroStep{Action="exec"},new MacroStep{Milliseconds=-1},new MacroStep{Milliseconds=3600001},new MacroStep{Action="swipe",X2=1.01},new MacroStep{Y=double.NaN},new MacroStep{Action="key",Key=301},new MacroStep{Action="text",Text=new string('a',50001)}})
   Assert.Equal("Macro inválida",Assert.Throws<InvalidDataException>(bad.Validate).Message);
 }
}
