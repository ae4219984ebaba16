/*
 * Saves and reloads every preference, then checks that a broken settings file falls back to the
 * defaults.
 */
using Xunit;
namespace IxsaTra.Tests;
public class PreferencesTests
{
 [Fact] public void SaveLoadAndBrokenFile()
 {
  var saved=new Preferences{TileWidth=200,MaxSize=1024,Fps=30,AdbOverride="/usr/bin/adb",GroupIds={["Sala"]=1}};
  saved.Devices["192.168.1.5:5555"]=new DeviceMeta{Name="Caja 1",Group="Sala",Number=3};saved.Save();
  var loaded=Preferences.Load();var meta=loaded.Devices["192.168.1.5:5555"];
  Assert.Equal((200d,1024,30,"/usr/bin/adb",1,"Caja 1","Sala",3),(loaded.TileWidth,loaded.MaxSize,loaded.Fps,loaded.AdbOverride,loaded.GroupIds["Sala"],meta.Name,meta.Group,meta.Number));
  // Truncated JSON, so Load must fall back to 640, 15 and no devices.
  File.WriteAllText(Paths.Settings,"{\"MaxSize\":");
  var fallback=Preferences.Load();Assert.Equal((640,15,0),(fallback.MaxSize,fallback.Fps,fallback.Devices.Count));
 }
}
