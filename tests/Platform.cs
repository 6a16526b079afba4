using Google.Protobuf;
using Microsoft.Win32;
using Torritix.Client.Framework.Agent;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.SybeFen;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Client.Instrumentation;
using Torritix.TechHub.Client.Transmission;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SybeFen.Tests;

/// <summary>
/// The host's part for one test: a platform data folder, a registry file and an alert folder of its own, the stand-in
/// client-SDK plug-ins on that folder, the stand-in agent and MainShim; the log is captured.
/// </summary>
public sealed class Platform : IDisposable
{
    /// <summary>
    /// Each Platform gets its own temporary root, deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sybefen-").FullName;
    private readonly Dictionary<string, List<string>> _items = new();
    private readonly CountdownEvent _available = new(3); // one availability event a client SDK
    private readonly StringWriter _log = new();
    private readonly TextWriter _standardError = Console.Error;

    public string Folder { get; }
    public string Alerts { get; }
    public Agent Agent { get; }
    public InstrumentationClientSdk Instrumentation { get; }
    public MainShim Shim { get; }
    public string Log => _log.ToString();
    public SybeFenCollector Collector => Shim.GetShimObject<SybeFenCollector>()!;
    public SybeFenAnalyzer Analyzer => Shim.GetShimObject<SybeFenAnalyzer>()!;
    public SybeFenTransmission Transmission => Shim.GetShimObject<SybeFenTransmission>()!;

    public Platform(bool up = true)
    {
        Folder = Path.Combine(_root, "platform");
        if (up) Directory.CreateDirectory(Folder);
        Alerts = Directory.CreateDirectory(Path.Combine(_root, "alerts")).FullName + "/";
        // The variable is process-wide, which is one reason the assembly turns off test
        // parallelization.
        Environment.SetEnvironmentVariable("SYBEFEN_REGISTRY_FILE", Path.Combine(_root, "registry"));
        Torritix.DataVault.SybeFen.Utils.SetRegistryValue(Torritix.DataVault.SybeFen.Utils.TorritixDataVaultKeyName,
            "SummaryLocation", RegistryValueKind.String, Alerts);
        // Synchronized because shim threads write to standard error; all of the process's standard
        // error lands in this log until Dispose.
        Console.SetError(TextWriter.Synchronized(_log));
        Instrumentation = new InstrumentationClientSdk(Folder);
        Agent = new Agent([Instrumentation, new AnalyticsClientSdk(Folder), new TransmissionClientSdk(Folder)]);
        Shim = new MainShim(Agent, Agent.CreateLog("test"));
        // Subscribed before Start so no availability event is missed; three signals release Start.
        Shim.ClientSdkAvailable += (_, _) => _available.Signal();
    }

    /// <summary>Stores one item of its datatype in the platform data folder.</summary>
    public Platform Add(string itemId, DateTimeOffset timestamp, IMessage value)
    {
        var name = value.Descriptor.Name;
        // Each Add rewrites the datatype's whole file, so two FanData adds give FanData.json as a
        // JSON array of both items.
        if (!_items.TryGetValue(name, out var items)) _items[name] = items = new();
        items.Add($"{{\"itemId\":\"{itemId}\",\"timestamp\":\"{timestamp.UtcDateTime:O}\",\"value\":{JsonFormatter.Default.Format(value)}}}");
        // Needs the platform folder, so a Platform made with up set to false takes no items.
        File.WriteAllText(Path.Combine(Folder, name + ".json"), "[" + string.Join(",", items) + "]");
        return this;
    }

    /// <summary>Starts the agent; true when MainShim has reported the client SDKs available on each SDK's event.</summary>
    public bool Start()
    {
        Agent.StartThread();
        // When the folder is missing no event is expected, so Start fails after one second instead
        // of ten.
        return _available.Wait(TimeSpan.FromSeconds(Directory.Exists(Folder) ? 10 : 1));
    }

    public TELNEVELRequestStruct Request(DateTimeOffset from, DateTimeOffset to, int requestId = 0, Guid hardwareInfo = default) => new()
    {
        RequestId = requestId,
        FromTime = (ulong)from.ToFileTime(),
        ToTime = (ulong)to.ToFileTime(),
        HardwareInfoGUID = (hardwareInfo == default ? Guid.NewGuid() : hardwareInfo).ToString(),
    };

    public string[] AlertFiles() => Directory.GetFiles(Alerts, "*DCSA_Alerts_*.xml");

    public void Dispose()
    {
        // Stops the agent before the log is detached and the folder deleted; skipped when the test
        // has already unregistered MainShim.
        if (!Shim.UnRegistered) Agent.StopThread();
        Console.SetError(_standardError);
        Directory.Delete(_root, true);
    }
}
