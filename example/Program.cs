using System;
using RE4Company;
using RE4Company.Example;

// Starts the plug-in as the loader would, builds the smallest scene, then presses the keys named on
// the command line on successive frames (e.g. `dotnet run --project example -- F6 Tab`). Keys pressed
// together are joined with '+' (MouseRight+MouseLeft); WheelUp and WheelDown turn the wheel. With
// --addon, the sample add-on registers its content first, as another plug-in would. The plug-in's
// log goes to the console.
if (Array.IndexOf(args, "--addon") >= 0) { SampleAddon.Register(); args = Array.FindAll(args, a => a != "--addon"); }
var host = GameHost.Start();
// The first frame gives the local player the automatic character suit; the player takes the plain
// suit from the rack with E, so the current-outfit mode (F6) can be tried.
host.TakeSuit();
host.Frames(3);
foreach (var arg in args) { host.Frame(arg.Split('+')); host.Frames(2); }
Console.WriteLine("Status: " + Plugin.StartupStatus);
Console.WriteLine("Controls: " + (Controller.Instance.BlockReason.Length == 0 ? "ready" : Controller.Instance.BlockReason));
Console.WriteLine("Notice: " + Controller.Instance.Notice);
host.Quit();
