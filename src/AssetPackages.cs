using System.IO;
namespace IxsaTra;
public static class AssetPackages
{
 /// <summary>
 /// Returns the full path of the first name that exists as a file in the folder.
 /// </summary>
 public static string Find(string folder,params string[] names)=>names.Select(n=>Path.Combine(folder,n)).FirstOrDefault(File.Exists) is {} path?Path.GetFullPath(path):throw new FileNotFoundException($"Falta {string.Join(", ",names)} en {folder}");
}
