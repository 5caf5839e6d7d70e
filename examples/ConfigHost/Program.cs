// The host's part: points the stand-ins at a data folder, runs the configuration manager for a
// few seconds and prints each plugin's state.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Updater;
using Brarovo.Front.ConfigManagement;
using Brarovo.Front.ConfigManagement.Common;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ConfigHost <dataFolder> [seconds]");
    return 1;
}

PluginContext.DataFolder = Path.GetFullPath(args[0]);
Trace.Listeners.Add(new ConsoleTraceListener());
using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1]) : 3));
using var manager = new ConfigManager(PluginContext.DataFolder);
var reporter = new Progress<(PluginConfigurationState state, PluginDeploymentInfo info)>(
    report => Console.WriteLine($"{report.info.ModuleId} {report.info.DisplayName}: {report.state}"));
await manager.ConfigurePluginsAsync(reporter, cancellation.Token);
return 0;
