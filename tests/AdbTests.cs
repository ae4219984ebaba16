/*
 * Checks how adb device lists are parsed, and uses /bin/sh in place of adb to check how Run trims
 * output, reports failures and gives up on a slow command. Also checks the unpacked engine and
 * file lookup.
 */
using Xunit;
namespace IxsaTra.Tests;
public class AdbTests
{
 [Fact] public void ParseKeepsKnownStatesAndModel()
 {
  // The header lines, the blank line and the bootloader device are dropped. Underscores in the
  // model become spaces, and a line with no model gets "".
  var list=Adb.Parse("* daemon started successfully\nList of devices attached\nR58M device usb:1-1 product:p model:Pixel_7 transport_id:1\n192.168.1.5:5555 unauthorized transport_id:2\nX1 bootloader\n\n");
  Assert.Equal([("R58M","device","Pixel 7"),("192.168.1.5:5555","unauthorized","")],list);
 }
 [Fact] public async Task RunReturnsTrimmedOutputAndThrowsOnFailure()
 {
  var shell=new Adb{Executable="/bin/sh"};
  Assert.Equal("uno dos",await shell.Run(null,["-c","echo '  uno dos  '"]));
  // On a non-zero exit the error text becomes the message. With no error text, standard output is
  // used instead.
  Assert.Equal("fallo",(await Assert.ThrowsAsync<IOException>(()=>shell.Run(null,["-c","echo salida; echo fallo >&2; exit 3"]))).Message.Trim());
  Assert.Equal("salida",(await Assert.ThrowsAsync<IOException>(()=>shell.Run(null,["-c","echo salida; exit 1"]))).Message.Trim());
  // With the last argument set to 1, a 20-second sleep ends in cancellation.
  await Assert.ThrowsAnyAsync<OperationCanceledException>(()=>shell.Run(null,["-c","sleep 20"],default,1));
 }
 [Fact] public async Task EngineUnpacksAndRunsAdb()
 {
  await Paths.PrepareAsync();
  foreach(var name in new[]{"adb.exe","ffmpeg.exe","scrcpy-server","ready"})Assert.True(File.Exists(Path.Combine(Paths.Engine,name)),name);
  Assert.Contains("Android Debug Bridge",await new Adb().Run(null,["version"]));
  // The first name that exists wins, in the order given.
  Assert.Equal(Path.Combine(Paths.Engine,"scrcpy-server"),AssetPackages.Find(Paths.Engine,"scrcpy-server-x86_64","scrcpy-server","server.jar"));
  Assert.Contains(Paths.Engine,Assert.Throws<FileNotFoundException>(()=>AssetPackages.Find(Paths.Engine,"server.jar")).Message);
 }
}
