/*
 * Observable gives change notification, and its Set assigns and raises an event only when the
 * value differs, returning whether it did. Phone is a bindable device tile whose setters also
 * notify the computed properties that depend on them. DeviceMeta and Preferences are the settings
 * kept as JSON in settings.json.
 */
using System; using System.ComponentModel; using System.Runtime.CompilerServices; using System.Windows; using System.Windows.Media.Imaging;
namespace IxsaTra;
public class Observable:INotifyPropertyChanged{public event PropertyChangedEventHandler? PropertyChanged;protected void Changed([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));protected bool Set<T>(ref T field,T value,[CallerMemberName] string? name=null){if(System.Collections.Generic.EqualityComparer<T>.Default.Equals(field,value))return false;field=value;Changed(name);return true;}}
public class Phone:Observable{
 public string Serial{get;set;}=""; public int Number{get=>number;set=>Set(ref number,value);}
 string model="", name="", group="", state="offline", status="Esperando conexión…"; int number; bool selected;
 /// <summary>
 /// DisplayName is announced even when Set found the value unchanged.
 /// </summary>
 public string Model{get=>model;set{Set(ref model,value);Changed(nameof(DisplayName));}}
 public string Name{get=>name;set{Set(ref name,value);Changed(nameof(DisplayName));}}
 public string Group{get=>group;set=>Set(ref group,value);}
 /// <summary>
 /// Online depends on State, so its change is announced here too.
 /// </summary>
 public string State{get=>state;set{Set(ref state,value);Changed(nameof(Online));}}
 public bool Online=>State=="device";
 /// <summary>
 /// Falls back from Name to Model to Serial, treating whitespace-only text as empty.
 /// </summary>
 public string DisplayName=>!string.IsNullOrWhiteSpace(Name)?Name:!string.IsNullOrWhiteSpace(Model)?Model:Serial;
 public bool Selected{get=>selected;set=>Set(ref selected,value);}
 public BitmapSource? Frame{get;set{Set(ref field,value);Changed(nameof(WarningVisibility));}}
 public string StreamStatus{get=>status;set{Set(ref status,value);Changed(nameof(WarningVisibility));}}
 /// <summary>
 /// Shown only when a frame has arrived and the stream is not "En directo", so a tile that never
 /// got an image shows no warning.
 /// </summary>
 public Visibility WarningVisibility=>Frame is not null&&StreamStatus!="En directo"?Visibility.Visible:Visibility.Collapsed;
}
public class DeviceMeta{public string Name{get;set;}="";public string Group{get;set;}="";public int Number{get;set;}}
/// <summary>
/// Load returns defaults when the file is missing, unreadable or holds null; Save writes a temp
/// file first and replaces the settings only once the full text is written.
/// </summary>
public class Preferences{public System.Collections.Generic.Dictionary<string,DeviceMeta> Devices{get;set;}=new();public System.Collections.Generic.Dictionary<string,int> GroupIds{get;set;}=new();public double TileWidth{get;set;}=128;public int MaxSize{get;set;}=640;public int Fps{get;set;}=15;public string AdbOverride{get;set;}="";public static Preferences Load(){try{return System.Text.Json.JsonSerializer.Deserialize<Preferences>(System.IO.File.ReadAllText(Paths.Settings))??new();}catch{return new();}}public void Save(){System.IO.Directory.CreateDirectory(Paths.Data);var tmp=Paths.Settings+".tmp";System.IO.File.WriteAllText(tmp,System.Text.Json.JsonSerializer.Serialize(this,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));System.IO.File.Move(tmp,Paths.Settings,true);}}
