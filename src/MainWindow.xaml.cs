/*
 * Polls adb every two seconds and keeps one tile per phone, starting a video session when a phone
 * comes online and disposing it when the phone goes offline. Mouse input, buttons, macro files and
 * local API requests all become control packets sent through the running sessions in the sessions
 * dictionary. Names, groups, numbers and settings live in preferences, which is loaded before the
 * first poll and saved on close. The touched and last fields carry one drag from press to release.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.ComponentModel; using System.IO; using System.Linq; using System.Text.Json; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging;
namespace IxsaTra;
public partial class MainWindow:Window
{
 /// <summary>
 /// Bound to the tiles. Entries are never removed, so a phone that disappears stays as an offline
 /// tile.
 /// </summary>
 public ObservableCollection<Phone> Devices{get;}=new();
 public string Status{get=>StatusText.Text;set=>StatusText.Text=value;}
 static readonly JsonSerializerOptions Web=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Sessions are kept by serial; control packets go through the running ones.
 /// </summary>
 readonly Dictionary<string,VideoSession> sessions=new();
 readonly Adb adb=new();
 /// <summary>
 /// touched is the tile whose press started the current drag. last holds the latest in-picture
 /// point as fractions, and is reused once the pointer leaves the picture.
 /// </summary>
 Preferences preferences=new(); LocalApi? api; bool closed; Phone? touched; Point last;
 public MainWindow(){InitializeComponent();Tiles.ItemsSource=Devices;Loaded+=OnLoaded;Closing+=OnClosing;}
 IEnumerable<Phone> Selected=>Devices.Where(p=>p.Selected);
 async void OnLoaded(object sender,RoutedEventArgs e)
 {
  // Preferences are loaded before anything reads them. A non-blank override replaces the adb
  // executable before the first poll.
  preferences=Preferences.Load();if(!string.IsNullOrWhiteSpace(preferences.AdbOverride))adb.Executable=preferences.AdbOverride;
  TileSlider.Value=preferences.TileWidth;MaxSizeInput.Text=preferences.MaxSize.ToString();FpsInput.Text=preferences.Fps.ToString();AdbInput.Text=preferences.AdbOverride;FillGroups();
  // Requests are handed to the UI thread, since Handle reads Devices, the selection and sessions.
  api=new LocalApi(request=>Dispatcher.Invoke(()=>Handle(request)));
  // Only a socket failure is caught, so the window keeps working without the API. The shown
  // address carries the token, which the API checks on connect.
  try{api.Start();ApiAddress.Text=$"ws://127.0.0.1:{api.Port}/?token={api.Token}";}catch(System.Net.Sockets.SocketException error){Status="API local no disponible: "+error.Message;}
  // The engine is prepared inside the loop so a failure is reported and tried again like an adb one.
  while(!closed)
  {
   // closed is checked again after the await because the window may close during the adb call. A
   // late Refresh would otherwise start sessions after OnClosing disposed them.
   try{await Paths.PrepareAsync();var list=Adb.Parse(await adb.Run(null,["devices","-l"]));if(!closed)Refresh(list);}catch(Exception error){Status=error.Message;}
   // The wait also follows failures, so a broken adb or engine is retried every two seconds.
   await Task.Delay(2000);
  }
 }
 /// <summary>
 /// New serials get their saved name, group and number, or the lowest free number; phones that
 /// adb no longer lists stay as offline tiles.
 /// </summary>
 void Refresh(List<(string Serial,string State,string Model)> list)
 {
  foreach(var (serial,state,model) in list)
  {
   var phone=Devices.FirstOrDefault(p=>p.Serial==serial);
   if(phone is null)
   {
    // An unknown serial takes the lowest number no saved device uses. For example, with 1, 2 and 4
    // taken it gets 3. The number is saved at once so it survives a restart.
    if(!preferences.Devices.TryGetValue(serial,out var meta)){meta=new(){Number=Enumerable.Range(1,int.MaxValue-1).First(n=>preferences.Devices.Values.All(m=>m.Number!=n))};preferences.Devices[serial]=meta;preferences.Save();}
    Devices.Add(phone=new Phone{Serial=serial,Name=meta.Name,Group=meta.Group,Number=meta.Number});
   }
   // Every listed serial passes through Update, including unauthorized ones, so the state shown is
   // always adb's.
   phone.Model=model;Update(phone,state);
  }
  // Repeating this on every poll is harmless, because Update only acts when the online state
  // changes.
  foreach(var phone in Devices.Where(p=>!list.Any(d=>d.Serial==p.Serial)))Update(phone,"offline");
  Status=$"{Devices.Count(p=>p.Online)} dispositivos en línea";
 }
 void Update(Phone phone,string state)
 {
  bool was=phone.Online;phone.State=state;
  // The task is not awaited, since StartSession catches its own errors.
  if(phone.Online&&!was)_=StartSession(phone);
  else if(was&&!phone.Online&&sessions.Remove(phone.Serial,out var session))_=session.DisposeAsync().AsTask();
 }
 async Task StartSession(Phone phone)
 {
  // Frames and status arrive through callbacks that are posted with BeginInvoke, so the session
  // never waits on the UI thread and Phone properties change only there.
  var session=new VideoSession(adb,phone.Serial,frame=>Dispatcher.BeginInvoke(()=>phone.Frame=frame),status=>Dispatcher.BeginInvoke(()=>phone.StreamStatus=status));
  // The session is registered before Start so that going offline mid-connect finds and disposes
  // it. A failed session is disposed but stays in the dictionary. Send and OnRecord pass over it
  // because they check Running.
  sessions[phone.Serial]=session;phone.StreamStatus="Conectando…";
  try{await session.Start(preferences.MaxSize,preferences.Fps);phone.StreamStatus="En directo";}
  catch(Exception error){phone.StreamStatus=error.Message;await session.DisposeAsync();}
 }
 void OnClosing(object? sender,CancelEventArgs e)
 {
  // Setting closed ends the poll loop and blocks a pending Refresh. The disposals below are
  // started but not awaited.
  closed=true;preferences.Save();
  foreach(var session in sessions.Values)_=session.DisposeAsync().AsTask();sessions.Clear();
  if(api is not null)_=api.DisposeAsync().AsTask();
 }
 /// <summary>
 /// Maps a point on a Stretch Uniform picture to fractions 0..1 of the picture; null in the
 /// letterbox margin.
 /// </summary>
 public static Point? MapPoint(Point point,double width,double height,int imageWidth,int imageHeight)
 {
  // Example: a 200×200 area with a 100×200 picture gives scale = min(2, 1) = 1 and a 50-pixel
  // margin on each side. The point (150, 100) maps to x = (150 − 50) / 100 = 1, y = 0.5. The point
  // (40, 100) gives x = −0.1, which returns null.
  double scale=Math.Min(width/imageWidth,height/imageHeight),w=imageWidth*scale,h=imageHeight*scale,x=(point.X-(width-w)/2)/w,y=(point.Y-(height-h)/2)/h;
  return x is<0 or>1||y is<0 or>1?null:new Point(x,y);
 }
 /// <summary>
 /// Builds the packet per session, since a touch needs each device's own size; phones without a
 /// running session are skipped.
 /// </summary>
 Task Send(IEnumerable<Phone> phones,Func<VideoSession,byte[]> packet)=>Task.WhenAll(phones.Select(p=>sessions.GetValueOrDefault(p.Serial)).OfType<VideoSession>().Where(s=>s.Running).Select(s=>s.Send(packet(s))));
 /// <summary>
 /// Action codes are 0 for press, 2 for move and 1 for release. Moves count only while the left
 /// button is held.
 /// </summary>
 void OnTouchDown(object sender,MouseButtonEventArgs e)=>Touch((Image)sender,e,0);
 void OnTouchMove(object sender,MouseEventArgs e){if(e.LeftButton==MouseButtonState.Pressed)Touch((Image)sender,e,2);}
 void OnTouchUp(object sender,MouseButtonEventArgs e)=>Touch((Image)sender,e,1);
 /// <summary>
 /// A press in the margin sends nothing; moves and the release outside the picture reuse the last
 /// point. A selected tile's touch goes to every selected device.
 /// </summary>
 void Touch(Image image,MouseEventArgs e,byte action)
 {
  // A tile with no frame yet has no size to map against, so it ignores input.
  if(image.DataContext is not Phone phone||image.Source is not BitmapSource frame)return;
  var point=MapPoint(e.GetPosition(image),image.ActualWidth,image.ActualHeight,frame.PixelWidth,frame.PixelHeight);
  // Capturing the mouse keeps moves and the release coming to this image even outside it. Events
  // from any other tile are ignored until the release.
  if(action==0){if(point is null)return;touched=phone;image.CaptureMouse();}else if(touched!=phone)return;
  if(point is not null)last=point.Value;
  if(action==1){touched=null;image.ReleaseMouseCapture();}
  var (x,y)=(last.X,last.Y);
  // x and y are copied so the packets keep this point even if last changes. Each session scales
  // the fractions by its own Width and Height.
  _=Send(phone.Selected?Selected.ToList():[phone],s=>ControlProtocol.Touch(action,x,y,s.Width,s.Height));
 }
 /// <summary>
 /// The button's Tag holds the key code. The down packet is awaited before the up packet so every
 /// device sees them in order.
 /// </summary>
 async void OnKey(object sender,RoutedEventArgs e){int code=int.Parse((string)((Button)sender).Tag);await Send(Selected,_=>ControlProtocol.Key(code,true));await Send(Selected,_=>ControlProtocol.Key(code,false));}
 async void OnPower(object sender,RoutedEventArgs e){var packet=ControlProtocol.Power(bool.Parse((string)((Button)sender).Tag));await Send(Selected,_=>packet);}
 async void OnText(object sender,RoutedEventArgs e){var packet=ControlProtocol.Clipboard(TextToSend.Text);await Send(Selected,_=>packet);}
 async void OnMacro(object sender,RoutedEventArgs e)
 {
  var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Macro JSON|*.json"};if(dialog.ShowDialog(this)!=true)return;
  // A file holding JSON null becomes an empty macro.
  var steps=JsonSerializer.Deserialize<List<MacroStep>>(File.ReadAllText(dialog.FileName),Web)??[];
  // Every step is validated before any runs.
  steps.ForEach(step=>step.Validate());
  // The selection is copied once, so changing it during the macro does not change the targets.
  var phones=Selected.ToList();foreach(var step in steps)await Run(step,phones);
  Status="Macro terminada";
 }
 /// <summary>
 /// Runs one step on the phones and lasts its Milliseconds; a swipe spreads its moves over that
 /// time.
 /// </summary>
 async Task Run(MacroStep step,List<Phone> phones)
 {
  switch(step.Action)
  {
   // The press and release go to the same point. The step's wait then follows the switch.
   case "tap":await Send(phones,s=>ControlProtocol.Touch(0,step.X,step.Y,s.Width,s.Height));await Send(phones,s=>ControlProtocol.Touch(1,step.X,step.Y,s.Width,s.Height));break;
   case "key":await Send(phones,_=>ControlProtocol.Key(step.Key,true));await Send(phones,_=>ControlProtocol.Key(step.Key,false));break;
   case "text":var packet=ControlProtocol.Clipboard(step.Text);await Send(phones,_=>packet);break;
   case "swipe":
    await Send(phones,s=>ControlProtocol.Touch(0,step.X,step.Y,s.Width,s.Height));
    // Milliseconds/6 uses integer division. With 600 ms and X from 0.2 to 0.8, the wait is 100 ms
    // and the first move is at 0.2 + 0.6·1/5 = 0.32. The fifth move reaches X2 before the release.
    for(int i=1;i<=5;i++){await Task.Delay(step.Milliseconds/6);double x=step.X+(step.X2-step.X)*i/5,y=step.Y+(step.Y2-step.Y)*i/5;await Send(phones,s=>ControlProtocol.Touch(2,x,y,s.Width,s.Height));}
    // return skips the final wait, because the six pauses already fill the step's time.
    await Task.Delay(step.Milliseconds/6);await Send(phones,s=>ControlProtocol.Touch(1,step.X2,step.Y2,s.Width,s.Height));return;
  }
  // Key, tap and text steps wait here, and a wait step only waits.
  await Task.Delay(step.Milliseconds);
 }
 void OnRecord(object sender,RoutedEventArgs e)
 {
  var folder=Path.Combine(Paths.Data,"recordings");Directory.CreateDirectory(folder);var invalid=Path.GetInvalidFileNameChars();
  foreach(var phone in Selected)if(sessions.TryGetValue(phone.Serial,out var session)&&session.Running)session.StartRecording(Path.Combine(folder,$"{string.Concat(phone.Serial.Select(c=>invalid.Contains(c)?'_':c))}-{DateTime.Now:yyyyMMdd-HHmmss}.h264"));
  Status="Grabando en "+folder;
 }
 /// <summary>
 /// Stops recording on every session, not only the selected ones.
 /// </summary>
 void OnStopRecording(object sender,RoutedEventArgs e){foreach(var session in sessions.Values)session.StopRecording();Status="Grabaciones guardadas en "+Path.Combine(Paths.Data,"recordings");}
 void OnApplyNames(object sender,RoutedEventArgs e)
 {
  foreach(var phone in Selected)
  {
   phone.Name=NameInput.Text;phone.Group=GroupInput.Text;
   // The saved entry is replaced but keeps the phone's number.
   preferences.Devices[phone.Serial]=new DeviceMeta{Name=phone.Name,Group=phone.Group,Number=phone.Number};
   // A new group takes the highest existing id plus one, or 1 for the first group. The ids keep
   // creation order in the selector.
   if(!string.IsNullOrWhiteSpace(phone.Group)&&!preferences.GroupIds.ContainsKey(phone.Group))preferences.GroupIds[phone.Group]=preferences.GroupIds.Values.DefaultIfEmpty(0).Max()+1;
  }
  preferences.Save();FillGroups();
 }
 void FillGroups()=>GroupSelector.ItemsSource=preferences.GroupIds.OrderBy(g=>g.Value).Select(g=>g.Key).ToList();
 /// <summary>
 /// Choosing a group replaces the whole selection with that group's phones.
 /// </summary>
 void OnGroup(object sender,SelectionChangedEventArgs e){if(GroupSelector.SelectedItem is string group)foreach(var phone in Devices)phone.Selected=phone.Group==group;}
 void OnTileWidth(object sender,RoutedPropertyChangedEventArgs<double> e)=>preferences.TileWidth=e.NewValue;
 void OnSaveSettings(object sender,RoutedEventArgs e)
 {
  // Both numbers are parsed before any field is set, so bad input leaves preferences unchanged.
  int size=int.Parse(MaxSizeInput.Text),fps=int.Parse(FpsInput.Text);
  preferences.MaxSize=size;preferences.Fps=fps;preferences.AdbOverride=AdbInput.Text.Trim();
  // An empty override falls back to the bundled adb.
  adb.Executable=preferences.AdbOverride==""?Paths.Adb:preferences.AdbOverride;preferences.Save();Status="Ajustes guardados";
 }
 /// <summary>
 /// The local API's handler, run on the UI thread. A target whose USB debugging is not yet
 /// accepted throws NotSupportedException (401); an unknown action or serial, ArgumentException
 /// (400).
 /// </summary>
 async Task<object> Handle(JsonElement request)
 {
  var action=request.GetProperty("action").GetString();
  // The anonymous objects are turned into the reply by the API.
  if(action=="list")return Devices.Select(p=>new{serial=p.Serial,number=p.Number,name=p.DisplayName,group=p.Group,state=p.State,status=p.StreamStatus,selected=p.Selected}).ToList();
  if(action is not("tap" or "swipe" or "key" or "text" or "wait" or "power"))throw new ArgumentException("Acción desconocida: "+action);
  // With a serial, only that phone is targeted. Without one, the current selection is.
  List<Phone> targets=request.TryGetProperty("serial",out var serial)?[Devices.FirstOrDefault(p=>p.Serial==serial.GetString())??throw new ArgumentException("Dispositivo desconocido: "+serial)]:Selected.ToList();
  // One unauthorized target stops the request before any packet is sent.
  if(targets.FirstOrDefault(p=>p.State=="unauthorized") is {} locked)throw new NotSupportedException("Depuración USB sin autorizar en "+locked.DisplayName);
  if(action=="power"){var packet=ControlProtocol.Power(request.GetProperty("on").GetBoolean());await Send(targets,_=>packet);}
  else{var step=request.Deserialize<MacroStep>(Web)!;step.Validate();await Run(step,targets);}
  return "OK";
 }
 public void LoadPreviewForTest()
 {
  var pixels=new byte[90*160*4];
  // The stride is 90·4 = 360 bytes, so i/360 is the row number. Green therefore climbs from 0 to
  // 159 down the picture.
  for(int i=0;i<pixels.Length;i+=4){pixels[i]=200;pixels[i+1]=(byte)(i/360);pixels[i+2]=60;pixels[i+3]=255;}
  // Freezing makes the bitmap usable from other threads.
  var frame=BitmapSource.Create(90,160,96,96,PixelFormats.Bgra32,null,pixels,360);frame.Freeze();
  // This tile has no session, so Send skips it.
  Devices.Add(new Phone{Serial="vista-previa",Name="Vista previa",State="device",Frame=frame,StreamStatus="En directo"});
 }
 public void OpenToolsForSmoke()=>ToolsToggle.IsChecked=true;
 public void SaveTestRender()
 {
  // Renders the whole window at its current size into render.png under Paths.Data.
  var bitmap=new RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(this);
  var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bitmap));
  Directory.CreateDirectory(Paths.Data);using var file=File.Create(Path.Combine(Paths.Data,"render.png"));png.Save(file);
 }
}
