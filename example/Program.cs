// The start: does the host agent's part and no more. It loads the plugin on an agent data folder,
// starts its provider and uploads each line of standard input, "tag key=value ...", as an event.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload;

if (args.Length != 4)
{
    Console.WriteLine("usage: <agent data folder> <api key> <secret key> <endpoint>");
    return 1;
}

var plugin = new PlatinumUploadPlugin(new HostAgent(args[0]));
var info = plugin.PluginInfo;
Console.WriteLine($"{info.PluginName} {info.PluginGuid} version {info.PluginVersion} API {info.PluginApiVersion}: {info.PluginDescription} ({info.PluginState})");

plugin.InitializePlugin();
Console.WriteLine($"Provider: {plugin.InitializePlatinumUploadProvider(args[1], args[2], args[3])}, ready: {plugin.IsPlatinumProviderReady()}");

var sendHeartBeat = true;
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    var values = words.Skip(1).Select(word => word.Split('=', 2)).Select(pair => new KeyValuePair<string, string>(pair[0], pair.Length > 1 ? pair[1] : "")).ToList();
    Console.WriteLine($"Upload {words[0]}: {plugin.UploadTelemetryData(words[0], values, sendHeartBeat)}");
    sendHeartBeat = false;
}

plugin.StopPlugin();
plugin.Dispose();
return 0;
