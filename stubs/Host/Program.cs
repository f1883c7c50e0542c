// Stand-in of the host program (ArcGIS Pro is not available here): it does the host's part and no
// more. It creates the application object, reads the add-in's Config.daml, creates the module it
// declares and initializes it, waits until stopped (Ctrl+C or SIGTERM), then unloads the module.
using System.Runtime.InteropServices;
using ArcGIS.Desktop.Framework;

var assembly = typeof(ZallaNor.ArcGISPro.Services.AddinRuntime).Assembly;
var daml = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
// SIGTERM is held back until the module is unloaded, as Ctrl+C is.
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; stopped.TrySetResult(); });

_ = new System.Windows.Application();
foreach (var module in FrameworkApplication.LoadAddIn(daml, assembly))
    Console.WriteLine("Module initialized: " + module);
Console.WriteLine("Add-in loaded; stop with Ctrl+C or SIGTERM.");
await stopped.Task;
FrameworkApplication.Close();
Console.WriteLine("Module uninitialized.");
