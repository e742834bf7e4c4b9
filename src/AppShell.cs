/*
 * Picks the data folder and lets only one process run per folder. The mutex and activation event
 * are named after a hash of the lower-cased path. A second launch signals the event and exits; the
 * first process waits on that event on the thread pool and shows its basket on the dispatcher.
 * Otherwise the app runs with explicit shutdown until AppController.Exit calls Shutdown.
 */
using System.IO; using SnapTray.Native; using SnapTray.UI; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Windows; using System.Windows.Threading;
namespace SnapTray; public static class Program { [STAThread] public static void Main(string[] args) {
 // --data-root must be followed by a path, which is made absolute; test mode uses its own folder
 // name.
 var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Licensing.LicenseConfiguration.Load().Mode=="test"?"Valdenia.Test":"SnapTray.Desktop"); int r=Array.IndexOf(args,"--data-root"); if(r>=0){ if(r+1>=args.Length) throw new ArgumentException("--data-root needs a path"); root=Path.GetFullPath(args[r+1]); }
 // The 24 hex characters are the first 12 bytes of SHA-256, and lower-casing makes paths that
 // differ only in case share an instance.
 var instance=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Substring(0,24); var mutex=new Mutex(true,@"Local\SnapTray.Desktop."+instance,out bool first);
 try { using var activate=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\SnapTray.Activate."+instance); if(!first){activate.Set();return;} var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown}; Theme.Apply(app);
  AppController? controller=null;
  // Marking the exception handled keeps the app running after the warning box.
  app.DispatcherUnhandledException += (_, e) => { e.Handled = true; MessageBox.Show(e.Exception.Message, L.T("操作未完成"), MessageBoxButton.OK, MessageBoxImage.Warning); };
  // --tray hides the basket only after Show, so the window still gets its handle and hotkeys
  // register.
  try { controller=new AppController(root, args.Contains("--no-hotkeys")); controller.Show(); if(args.Contains("--tray")) controller.Basket.Hide(); var activator=controller;
   // The wait registration is removed when the application exits.
   var waiter=ThreadPool.RegisterWaitForSingleObject(activate,(_,_)=>app.Dispatcher.BeginInvoke(activator.Show),null,Timeout.Infinite,false); app.Exit+=(_,_)=>waiter.Unregister(null); app.Run();
  } catch (Exception ex) { MessageBox.Show(ex.Message,"Valdenia",MessageBoxButton.OK,MessageBoxImage.Error); }
  finally { controller?.Dispose(); mutex.ReleaseMutex(); }
 } finally { mutex.Dispose(); }
 }
}
