/*
 * Encodes control messages as fixed big-endian byte layouts whose first byte tags the kind, and
 * checks recorded macro steps against allowed ranges.
 */
using System; using System.Buffers.Binary; using System.Linq; using System.Text;
namespace IxsaTra;
public static class ControlProtocol
{
 /// <summary>
 /// The 14 bytes are the tag, a direction byte (0 pressed, 1 released) and the 32-bit code at
 /// offset 2, with the rest zero; codes outside 0–300 throw.
 /// </summary>
 public static byte[] Key(int code,bool down){if(code is<0 or>300)throw new ArgumentOutOfRangeException(nameof(code));var b=new byte[14];b[0]=0;b[1]=(byte)(down?0:1);BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(2),code);return b;}
 public static byte[] Touch(byte action,double x,double y,int width,int height)
 {
  // Only actions 0–2 and screen sizes of 1–65535 are accepted; x and y are fractions of the
  // screen.
  if(action>2||!double.IsFinite(x)||!double.IsFinite(y)||width is<1 or>65535||height is<1 or>65535)throw new ArgumentException("Evento táctil inválido");
  var b=new byte[32];b[0]=2;b[1]=action;BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(2),ulong.MaxValue);
  // Fractions are clamped to 0–1 and scaled to the last pixel index: x=0.5 on width 1080 gives
  // Math.Round(539.5)=540.
  BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(10),(int)Math.Round(Math.Clamp(x,0,1)*(width-1)));BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(14),(int)Math.Round(Math.Clamp(y,0,1)*(height-1)));
  // The field at offset 22 and the two 32-bit fields after it depend only on the action value.
  BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(18),(ushort)width);BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(20),(ushort)height);BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(22),action==1?(ushort)0:(ushort)0xffff);
  BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(24),action==2?0U:1U);BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(28),action==1?0U:1U);return b;
 }
 /// <summary>
 /// Tag at 0, byte 9 set to 1, UTF-8 byte length at offset 10 and text from offset 14; more than
 /// 200000 encoded bytes throws.
 /// </summary>
 public static byte[] Clipboard(string text){var data=Encoding.UTF8.GetBytes(text);if(data.Length>200000)throw new ArgumentException("Texto demasiado largo");var b=new byte[14+data.Length];b[0]=9;b[9]=1;BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(10),data.Length);data.CopyTo(b,14);return b;}
 public static byte[] Power(bool on)=>new[]{(byte)10,(byte)(on?1:0)};
}
public class MacroStep
{
 public string Action{get;set;}="wait"; public double X{get;set;} public double Y{get;set;} public double X2{get;set;} public double Y2{get;set;} public int Key{get;set;} public string Text{get;set;}=""; public int Milliseconds{get;set;}=350;
 /// <summary>
 /// Rejects unknown actions, delays over 3600000 ms, key codes outside 0–300, text over 50000
 /// characters and any non-finite coordinate or one outside 0–1.
 /// </summary>
 public void Validate(){string[] valid={"tap","swipe","key","text","wait"};if(!valid.Contains(Action)||Milliseconds<0||Milliseconds>3600000||Key is<0 or>300||Text.Length>50000||new[]{X,Y,X2,Y2}.Any(v=>!double.IsFinite(v)||v is<0 or>1))throw new System.IO.InvalidDataException("Macro inválida");}
}
