// The host's part of the SybeFen shim: what the Torritix Client Framework agent and the TechHub plug-ins do.
// dotnet run --project examples/Host -- <data-folder> <command> [arguments] [--from DATE] [--to DATE] [--chassis N] [--guid GUID]
using System.Reflection;
using System.Text.Json;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.SybeFen;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Client.Transmission;
using Torritix.TechHub.Datatypes;

// Arguments are split into "--name value" options and positional words, so options may appear
// anywhere on the line.
var positional = new List<string>();
var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
{
    // A "--name" that is the last argument has no value after it, so it is kept as a positional
    // word. A repeated option keeps its last value.
    if (args[i].StartsWith("--") && i + 1 < args.Length) options[args[i][2..]] = args[++i];
    else positional.Add(args[i]);
}
// Both the data folder and the command are required. Exit code 2 marks a usage error, and the
// default case below uses it as well.
if (positional.Count < 2)
{
    Console.Error.WriteLine("usage: <data-folder> collect <Datatype> [<EntryClass>] | analysis <id> | summary-alerts | periodic-alert <AlertType>"
        + " | subscribe <serviceTag> | performance on|off | upload | restrictions   [--from DATE] [--to DATE] [--chassis N] [--guid GUID]");
    return 2;
}
var (folder, command, argument) = (positional[0], positional[1], positional.ElementAtOrDefault(2));
// With no options, the window is the 24 hours ending now. Because --from defaults relative to
// --to, giving only --to yields the day before that time. A date that cannot be parsed throws.
var to = options.TryGetValue("to", out var t) ? DateTimeOffset.Parse(t) : DateTimeOffset.Now;
var from = options.TryGetValue("from", out var f) ? DateTimeOffset.Parse(f) : to.AddDays(-1);
// Times are sent as Windows file times, which count 100-ns ticks since 1601 UTC. Without --guid,
// each run gets a fresh GUID.
var request = new TELNEVELRequestStruct
{
    FromTime = (ulong)from.ToFileTime(),
    ToTime = (ulong)to.ToFileTime(),
    ChassisType = int.Parse(options.GetValueOrDefault("chassis", "0")),
    HardwareInfoGUID = options.GetValueOrDefault("guid", Guid.NewGuid().ToString()),
};

// This is taken before the agent starts so that, at the end, only alert files written during this
// run are listed.
var started = DateTime.UtcNow;
var agent = new Agent(new IFrameworkPlugin[]
{
    new InstrumentationClientSdk(folder), new AnalyticsClientSdk(folder), new TransmissionClientSdk(folder),
});
var shim = new MainShim(agent, agent.CreateLog("SybeFen"));
using var available = new ManualResetEventSlim();
// The handler is attached before StartThread, so an availability signal raised once the agent
// thread runs reaches the wait below.
shim.ClientSdkAvailable += (_, _) => available.Set();
agent.StartThread();
// The wait lasts at most five seconds. On timeout the agent thread is stopped and the exit code is
// 1.
if (!available.Wait(TimeSpan.FromSeconds(5)))
{
    Console.WriteLine($"The platform is not available (data folder '{folder}'): nothing to do.");
    agent.StopThread();
    return 1;
}

var collector = shim.GetShimObject<SybeFenCollector>()!;
var analyzer = shim.GetShimObject<SybeFenAnalyzer>()!;
var transmission = shim.GetShimObject<SybeFenTransmission>()!;
// The type is found by simple name only. If two namespaces share a name, whichever GetTypes lists
// first wins.
Type Named(Assembly assembly, string name) =>
    assembly.GetTypes().FirstOrDefault(x => x.Name == name) ?? throw new ArgumentException($"no type named {name}");
// IncludeFields makes public fields serialize as well as properties.
var json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

switch (command)
{
    case "collect" when argument is not null:
        var datatype = Named(typeof(FanData).Assembly, argument);
        var entryName = positional.ElementAtOrDefault(3);
        if (entryName is null)
        {
            // This picks the RetrieveInfo overload with one type parameter and three parameters.
            // Single throws if no overload, or more than one, matches.
            var retrieve = typeof(SybeFenCollector).GetMethods()
                .Single(m => m.Name == nameof(SybeFenCollector.RetrieveInfo) && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 3);
            // Passing Type.Missing for each argument makes Invoke use the parameters' default
            // values.
            var items = (System.Collections.IEnumerable?)retrieve.MakeGenericMethod(datatype)
                .Invoke(collector, [Type.Missing, Type.Missing, Type.Missing]);
            // Items are read through dynamic, so ItemId, Timestamp and Value are bound at run
            // time. A null result prints nothing.
            foreach (dynamic item in items ?? Array.Empty<object>())
                Console.WriteLine($"{item.ItemId} {item.Timestamp:O} {item.Value}");
        }
        else
        {
            // This is the overload with two type parameters: the datatype and the entry class,
            // which is looked up in the assembly of EntryDataBase.
            var retrieve = typeof(SybeFenCollector).GetMethods()
                .Single(m => m.Name == nameof(SybeFenCollector.RetrieveInfo) && m.GetGenericArguments().Length == 2);
            var entries = (System.Collections.IEnumerable?)retrieve.MakeGenericMethod(datatype, Named(typeof(EntryDataBase).Assembly, entryName))
                .Invoke(collector, [Type.Missing, Type.Missing, Type.Missing]);
            foreach (dynamic entry in entries ?? Array.Empty<object>())
                Console.WriteLine(JsonSerializer.Serialize((object)entry.EntryData, json));
        }
        break;
    case "analysis" when argument is not null:
        // A non-numeric id makes int.Parse throw.
        request.RequestId = int.Parse(argument);
        Console.WriteLine(analyzer.GetAnalysisResultBy(request, collector));
        break;
    case "summary-alerts":
        Console.WriteLine(analyzer.CheckSummaryResult(request));
        break;
    case "periodic-alert" when argument is not null:
        analyzer.CheckAndExportPeriodicDataAlert(Named(typeof(BsodAlert).Assembly, argument), from, to);
        break;
    case "subscribe" when argument is not null:
        Console.WriteLine(analyzer.InitAlert(argument) ? "Subscribed; delivered alerts are written for a few seconds." : "Not subscribed.");
        // The pause keeps the process and agent running so that alerts delivered after subscribing
        // can still be written.
        Thread.Sleep(TimeSpan.FromSeconds(3));
        break;
    // Any value other than "on" or "off" falls through to the default usage error.
    case "performance" when argument is "on" or "off":
        if (argument == "on") collector.EnablePerformanceMode(); else collector.DisablePerformanceMode();
        break;
    case "upload":
        transmission.SendDataToServer(request, collector, analyzer);
        break;
    case "restrictions":
        using (var cts = new CancellationTokenSource())
            Console.WriteLine(JsonSerializer.Serialize(collector.RetrieveDatatypeRestrictions(cts), json));
        break;
    default:
        Console.Error.WriteLine($"unknown command or missing argument: {command}");
        agent.StopThread();
        return 2;
}

var alerts = Torritix.DataVault.SybeFen.Utils.GetStringFromTELNEVELRegistry("SummaryLocation");
// The "is ... or ... or" pattern binds before &&. The folder is scanned only for the three alert
// commands, and only if it exists.
if (command is "summary-alerts" or "periodic-alert" or "subscribe" && Directory.Exists(alerts))
{
    // Files last written at or after the start time count as written by this run.
    foreach (var file in new DirectoryInfo(alerts).GetFiles().Where(x => x.LastWriteTimeUtc >= started))
        Console.WriteLine($"alert file written: {file.FullName}");
}
agent.StopThread();
return 0;
