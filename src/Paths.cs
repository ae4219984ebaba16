/*
 * Resolves the data folder and the file paths inside it. PrepareAsync unpacks the embedded
 * engine.zip into a versioned engine folder and then writes a ready marker. A named mutex lets
 * only one process in the session prepare at a time. The work runs on a pool thread so the caller
 * is not blocked.
 */
using System; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Threading; using System.Threading.Tasks;
namespace IxsaTra;
public static class Paths
{
 /// <summary>
 /// IXSATRA_TEST_DIR, when set, redirects all data, settings and the engine away from the user
 /// profile.
 /// </summary>
 public static string Data=>Environment.GetEnvironmentVariable("IXSATRA_TEST_DIR")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"IxsaTra-Group-Control");
 public static string Settings=>Path.Combine(Data,"settings.json");
 public static string Engine=>Path.Combine(Data,"engine-3.3.3-v1");
 public static string Ffmpeg=>Path.Combine(Engine,"ffmpeg.exe");
 public static string Adb=>Path.Combine(Engine,"adb.exe");
 public static async Task PrepareAsync()
 {
  await Task.Run(()=>
  {
   Directory.CreateDirectory(Data);
   // A mutex belongs to the thread that acquired it, so waiting and releasing both stay on this
   // pool thread inside the lambda.
   using var mutex=new Mutex(false,@"Local\IxsaTra.Engine.3.3.3.v1");
   if(!mutex.WaitOne(TimeSpan.FromMinutes(2)))throw new TimeoutException("Otro proceso está preparando el motor de vídeo.");
   try
   {
    // The marker is written last, so an extraction that stopped partway is redone on the next
    // call.
    if(File.Exists(Path.Combine(Engine,"ready"))&&File.Exists(Ffmpeg)&&File.Exists(Adb))return;
    Directory.CreateDirectory(Engine);
    var assembly=Assembly.GetExecutingAssembly();
    using var stream=assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n=>n.EndsWith("engine.zip")))!;
    using var zip=new ZipArchive(stream);
    foreach(var entry in zip.Entries)
    {
     var output=Path.GetFullPath(Path.Combine(Engine,entry.FullName));
     // Every resolved entry path must stay inside the engine folder; a name such as "../x" throws.
     if(!output.StartsWith(Engine+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta inválida en el motor.");
     // Entries with an empty Name are directories; files overwrite any earlier copy.
     if(string.IsNullOrEmpty(entry.Name))Directory.CreateDirectory(output);else{Directory.CreateDirectory(Path.GetDirectoryName(output)!);entry.ExtractToFile(output,true);}
    }
    File.WriteAllText(Path.Combine(Engine,"ready"),"scrcpy 3.3.3 / ffmpeg / adb");
   }
   finally{mutex.ReleaseMutex();}
  }).ConfigureAwait(false);
 }
}
