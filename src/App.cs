/*
 * Starts the WPF app with a dispatcher handler that shows any unhandled UI exception and marks it
 * handled. It then either runs the self-tests or opens the main window, where smoke flags schedule
 * a render save and a close after a delay. Startup failures are written to startup-error.txt in
 * the data folder.
 */
using System; using System.IO; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Threading;
namespace IxsaTra;
public partial class App:Application{
 protected override void OnStartup(StartupEventArgs e){
  base.OnStartup(e);
  DispatcherUnhandledException+=(_,args)=>{MessageBox.Show(args.Exception.Message,"IxsaTra");args.Handled=true;};
  try{
   if(e.Args.Contains("--self-test")){SelfTests.Run();Shutdown();return;}
   var main=new MainWindow();MainWindow=main;main.Show();
   if(e.Args.Contains("--ui-smoke")){main.LoadPreviewForTest();if(e.Args.Contains("--tools-smoke"))main.OpenToolsForSmoke();_=Dispatcher.InvokeAsync(async()=>{await Task.Delay(1400);main.SaveTestRender();main.Close();});}
   if(e.Args.Contains("--startup-smoke"))_=Dispatcher.InvokeAsync(async()=>{await Task.Delay(6500);main.SaveTestRender();File.WriteAllText(Path.Combine(Paths.Data,"startup-smoke.txt"),main.Status+Environment.NewLine+"Devices: "+main.Devices.Count);main.Close();});
  } catch(Exception error){
   Directory.CreateDirectory(Paths.Data);
   File.WriteAllText(Path.Combine(Paths.Data,"startup-error.txt"),error.ToString());
   // Under test flags the app exits with code 1 and shows no dialog, so an unattended run cannot
   // hang on it.
   if(e.Args.Contains("--self-test")||e.Args.Contains("--ui-smoke"))Shutdown(1);
   else{MessageBox.Show(error.Message,"No se pudo iniciar IxsaTra");Shutdown(1);}
  }
 }
}
