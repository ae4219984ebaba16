/*
 * Wraps the adb executable. Create builds an unstarted process with redirected output and adds "-s
 * serial" when a device is targeted. Run starts that process, reads both streams while waiting and
 * turns a nonzero exit into an IOException. Parse turns a device listing into serial, state and
 * model tuples.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace IxsaTra;
public sealed class Adb
{
 public string Executable {get;set;}=Paths.Adb;
 public Process Create(string? serial,IEnumerable<string> args,bool input=false)
 {
  var si=new ProcessStartInfo(Executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=input};
  if(serial is not null){si.ArgumentList.Add("-s");si.ArgumentList.Add(serial);}
  foreach(var arg in args)si.ArgumentList.Add(arg);
  return new(){StartInfo=si};
 }
 public async Task<string> Run(string? serial,IEnumerable<string> args,CancellationToken token=default,int seconds=30)
 {
  // Both reads start before the wait so a full pipe cannot stall the child; the linked source ends
  // the wait after the given seconds or when the caller cancels.
  using var p=Create(serial,args);p.Start();var so=p.StandardOutput.ReadToEndAsync(token);var se=p.StandardError.ReadToEndAsync(token);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
  // Any failure of the wait, such as the timeout, kills the whole process tree and rethrows.
  try{await p.WaitForExitAsync(timeout.Token);}catch{try{p.Kill(true);}catch{}throw;}
  var output=await so;var error=await se;
  // The exception message is stderr, or stdout when stderr is blank.
  if(p.ExitCode!=0)throw new IOException(string.IsNullOrWhiteSpace(error)?output:error);return output.Trim();
 }
 public static List<(string Serial,string State,string Model)> Parse(string output)
 {
  var list=new List<(string,string,string)>();
  foreach(var line in output.Split('\n'))
  {
   // A null separator array splits on any whitespace, so "abc123   device model:Pixel_7" gives
   // three fields; blank lines have fewer than two and are skipped.
   var p=line.Split((char[])null!,StringSplitOptions.RemoveEmptyEntries);if(p.Length<2)continue;
   var states=new[]{"device","offline","unauthorized","recovery","sideload"};
   // Only listed states are kept, which drops header lines; "model:Pixel_7" becomes "Pixel 7", or
   // "" when absent.
   if(states.Contains(p[1]))list.Add((p[0],p[1],p.FirstOrDefault(s=>s.StartsWith("model:"))?[6..].Replace('_',' ')??""));
  }
  return list;
 }
}
