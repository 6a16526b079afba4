/*
 * Runs end-to-end xUnit tests of the shim's collector, analyzer and transmission jobs against a
 * Platform fixture whose data folder plays the part of the analytics platform. Each test builds
 * its own Platform in a using declaration and seeds it before calling Start, either with Add or by
 * writing a JSON file into Folder. It then asserts on what the jobs return, on the files they
 * leave in the folder and on text in Log. With the platform down, Start returns false and each job
 * answers with null or an empty result instead of throwing. Some state lives in the registry,
 * reached through helpers, rather than in the folder: last-export and upload times, the last
 * hardware GUID and the upload switch.
 */
using System.Text.Json.Nodes;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Win32;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.SybeFen;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.DeviceQuery;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using static Torritix.DataVault.DataProfile.TimeConfiguration;
using SybeFenUtils = Torritix.DataVault.SybeFen.Utils;

namespace SybeFen.Tests;

/// <summary>One test a job of the shim, through MainShim as the host joins it, then its error paths.</summary>
public class JobTests
{
    /// <summary>
    /// Set once, when the class is first used, and shared by every test. Seeded timestamps and
    /// query windows are both taken from it, so they stay consistent however long a test runs.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Only the speed differs between fans, so the tests tell stored entries apart by the speed
    /// they read back.
    /// </summary>
    private static FanData Fan(uint rpm) => new() { Name = "CPU Fan", CurrentSpeedInRPM = rpm };

    [Fact]
    public void StartRegistersEveryShimAndStopUnregistersThem()
    {
        using var platform = new Platform();
        Assert.True(platform.Start());
        BaseShim[] shims = [platform.Collector, platform.Analyzer, platform.Transmission];
        Assert.All(shims, shim => Assert.True(shim.IsInitialized && shim.IsAppIdRegistered));

        // Stopping the agent thread is expected to unregister the shim as well and to leave each
        // job uninitialized.
        platform.Agent.StopThread();

        Assert.True(platform.Shim.UnRegistered);
        Assert.All(shims, shim => Assert.False(shim.IsInitialized));
        Assert.DoesNotContain("UnregisterAsync", platform.Log);
    }

    [Fact]
    public void AClientRegisteredOrUnregisteredAlreadyIsNoFailure()
    {
        using var platform = new Platform();
        // Registering this client before Start sets the stub's registration flag. The shim's own
        // InitializeAsync then gets a faulted task with ClientAlreadyRegisteredException, and the
        // test expects Start to count that as a success.
        platform.Instrumentation.InitializeAsync(new ClientAppId(Guid.Empty.ToString()), default).Wait();
        Assert.True(platform.Start());
        Assert.True(platform.Collector.IsInitialized && platform.Collector.IsAppIdRegistered);

        // Unregistering first clears the flag, so the shim's later UnregisterAsync fails with
        // ClientNotRegisteredException. Unregister must still return true and log that the client
        // was already unregistered.
        platform.Instrumentation.UnregisterAsync(default).Wait();
        Assert.True(platform.Shim.Unregister());
        Assert.All(new BaseShim[] { platform.Collector, platform.Analyzer, platform.Transmission }, shim => Assert.False(shim.IsInitialized));
        Assert.Contains("has been unregistered already", platform.Log);
    }

    [Fact]
    public void PlatformDownRegistersNothingAndEveryJobReturnsEmpty()
    {
        // Every job call below must run without an initialized SDK and return null or an empty
        // result.
        using var platform = new Platform(up: false);
        Assert.False(platform.Start());

        Assert.False(platform.Collector.IsInitialized);
        Assert.Null(platform.Collector.RetrieveInfo<FanData>());
        Assert.Empty(platform.Analyzer.GetAnalysisResultBy(platform.Request(Now.AddDays(-1), Now, 1007), platform.Collector));
        Assert.Empty(platform.Analyzer.CheckSummaryResult(platform.Request(Now.AddDays(-1), Now)));
        Assert.Contains("ClientSdk isn't initialized", platform.Log);
    }

    [Fact]
    public async Task CollectGivesNewestPerItemHistoryInRangeAndRecentItems()
    {
        using var platform = new Platform();
        // Seeds two entries for Fan_0, at −30 h (1000 rpm) and −2 h (2000 rpm), and one for Fan_1,
        // at −1 h (3000 rpm).
        platform.Add("Fan_0", Now.AddHours(-30), Fan(1000)).Add("Fan_0", Now.AddHours(-2), Fan(2000)).Add("Fan_1", Now.AddHours(-1), Fan(3000));
        Assert.True(platform.Start());
        // Sorting makes the comparisons independent of item order; tuples order by item id, then
        // by speed.
        static IEnumerable<(string, uint)> Speeds(IEnumerable<StampedDatatypeItem<FanData>>? items) =>
            items!.Select(x => (x.ItemId.ToString(), x.Value.CurrentSpeedInRPM!.Value)).Order();

        // With no range, only the newest entry of each item comes back: Fan_0's −2 h entry beats
        // its −30 h one.
        Assert.Equal([("Fan_0", 2000u), ("Fan_1", 3000u)], Speeds(platform.Collector.RetrieveInfo<FanData>()));
        // The window from −40 h to −10 h holds only Fan_0's −30 h entry, so history is returned by
        // range rather than by newest entry.
        Assert.Equal([("Fan_0", 1000u)], Speeds(platform.Collector.RetrieveInfo<FanData>(Now.AddHours(-40), Now.AddHours(-10))));
        // Both Fan_0 entries are older than 90 minutes, so Fan_0 drops out entirely rather than
        // falling back to an older entry. Fan_1, at −1 h, stays while less than 30 minutes pass
        // after Now is set.
        Assert.Equal([("Fan_1", 3000u)], Speeds(platform.Collector.RetrieveInfo<FanData>(TimeSpan.FromMinutes(90))));
        // A zero maximum age turns off the age filter in the SDK's Newest, so both items come
        // back.
        var byType = await platform.Collector.CollectDatatypeAsync(typeof(FanData), TimeSpan.Zero, default)!.ToListAsync();
        Assert.Equal(2, byType.Count);
    }

    [Fact]
    public void EntriesAreFilledByTheParserAndAnUnsupportedPairIsReported()
    {
        using var platform = new Platform();
        // Thermal_2 sets no temperature. The expected tuples pair each item's suffix with its
        // temperature, with 0 for the unset one.
        platform.Add("Thermal_0", Now, new ThermalInfo { Location = ThermalLocation.Cpu, TemperatureInCelsius = 61 })
            .Add("Thermal_1", Now, new ThermalInfo { Location = ThermalLocation.Ambient, TemperatureInCelsius = 34 })
            .Add("Thermal_2", Now, new ThermalInfo { Location = ThermalLocation.Video })
            .Add("Fan_0", Now, Fan(2000))
            .Add("PowerPlan_0", Now, new PowerPlan { Name = "Balanced", ACMode = new() { SleepAfterSeconds = 600 }, DCMode = new() { DisplayBrightnessPercentage = 40 }, Active = true })
            .Add("App_0", Now, new InstalledApplicationInfo { Name = "Notepad++", Version = "8.1" })
            .Add("App_1", Now, new InstalledApplicationInfo { Name = "Notepad++", Version = "8.2" })
            .Add("App_2", Now, new InstalledApplicationInfo { Name = "7-Zip" });
        Assert.True(platform.Start());

        var entries = platform.Collector.RetrieveInfo<ThermalInfo, ThermistorPeriodicDataEntry>()!;
        Assert.Equal([(0u, 61u), (1u, 34u), (2u, 0u)], entries.Select(x => (x.EntryData.ThermNum, x.EntryData.Temperature)).Order());
        // The entry header carries the stored timestamp as a Windows file time (100 ns ticks since
        // 1601 UTC), cast to ulong.
        Assert.All(entries, x => Assert.Equal((ulong)Now.ToFileTime(), x.EntryData.EntryHdr.TimeStamp));
        var plan = Assert.Single(platform.Collector.RetrieveInfo<PowerPlan, PowerPlanEntryData>()!).EntryData;
        // The plan fields are strings. The AC brightness was never set and is expected as "0",
        // next to the set values "600" and "40".
        Assert.Equal(("0", "600", "40"), (plan.AcDisplayBrightness, plan.AcSleepAfter, plan.DcDisplayBrightness));
        Assert.Equal(2, platform.Collector.RetrieveInfo<InstalledApplicationInfo, ApplicationSummaryEntryData>()!.Count);

        // An unsupported datatype/entry pair must give an empty list, not null, plus a log line
        // naming the datatype.
        Assert.Empty(platform.Collector.RetrieveInfo<FanData, ThermistorPeriodicDataEntry>()!);
        Assert.Contains("ParseProtoBufData not support FanData data", platform.Log);
    }

    [Fact]
    public void PerformanceModeRestartsThePeriodicRequestsWithPerformanceIntervals()
    {
        using var platform = new Platform();
        Assert.True(platform.Start());
        // Reads the request file that the instrumentation SDK keeps in the data folder. It would
        // throw if the file were missing, so disabling must leave the file in place.
        JsonArray Requests() => JsonNode.Parse(File.ReadAllText(Path.Combine(platform.Folder, "PeriodicCollectionRequests.json")))!.AsArray();

        // Enabling twice must still leave 18 requests, not 36, so the second call must not add to
        // the first call's requests.
        platform.Collector.EnablePerformanceMode();
        platform.Collector.EnablePerformanceMode();
        var requests = Requests();
        Assert.Equal(18, requests.Count);
        // The expected fan period is the performance interval of the laptop table, formatted with
        // "c" (for example 30 s gives "00:00:30"). That matches how System.Text.Json writes a
        // TimeSpan.
        var fanPeriod = TimeSpan.FromSeconds(TimeInterval[ChassisType.Laptop][DDVLITE_REQUEST.PERIODIC_FAN_DATA].Performance).ToString("c");
        Assert.Equal(fanPeriod, (string?)requests.Single(x => (string?)x!["datatype"] == "FanData")!["period"]);

        platform.Collector.DisablePerformanceMode();
        // Disabling cancels every request, leaving an empty array in the file.
        Assert.Empty(Requests());
    }

    [Fact]
    public void AnalysisReportJoinsTheAnalysisWithTheStaticInfo()
    {
        using var platform = new Platform();
        var discharge = new BatteryAnalysis.Types.DischargeSessions
        {
            DischargeTimeInMinutes = 90,
            DischargeDepthSessionLe5 = 12.5f,
            DischargeTemperaturInKelvin = new NumericalStatistics { Average = 301.25, StandardDeviation = 1.5, Maximum = 305, Minimum = 299 },
            DischargeCurrent = new(), DischargeVoltage = new(), DischargePower = new(),
        };
        // The battery's static data (−3 h) and its analysis (−1 h) share item Battery_1 and both
        // fall inside the one-day window, so the report can join them.
        platform.Add("Battery_1", Now.AddHours(-3), new BatteryStaticData { Name = "DELL 7FHHV", SerialNumber = 4242, Eppid = "CN0ABC" })
            .Add("Battery_1", Now.AddHours(-1), new BatteryAnalysis { CycleCount = 17, DischargeData = discharge, ChargeData = new() { ChargeTimeInMinutes = 0 }, DwellData = new() { DwellTimeInMinutes = 0 } })
            .Add("Disk_0", Now.AddHours(-1), new SmartAnalysis { TemperatureAverage = 41.5 })
            .Add("Disk_0", Now.AddHours(-1), new SmartStaticInfo { ModelName = "NVMe PC801" })
            .Add("Disk_0", Now.AddHours(-1), new PhysicalDiskStaticInfo { Type = PhysicalDiskStaticInfo.Types.DiskType.Ssd })
            .Add("Aux_0", Now.AddHours(-1), new AuxiliaryStorageItem { Content = new() { DeviceInstanceId = "0", Nvme = new() {
                IdentifyControllerData = new() { VendorSpecificInfo = new() { CustomizedControllerData = new() { Eppid = new() { Raw = "CN0SHORT" } } } },
                HealthInfo = new() { CriticalWarning = new() }, CustomizedHealthInfo = new() } } });
        Assert.True(platform.Start());

        var xml = platform.Analyzer.GetAnalysisResultBy(platform.Request(Now.AddDays(-1), Now, (int)DDVLITE_ANALYSIS.BATTERY_DATA), platform.Collector);

        // The report's exact layout is checked: tab indentation and "\n" line ends.
        Assert.Contains("\t<Battery>\n\t\t<HardwareInfoGUID>", xml);
        // 12.5 is expected to print as 12, with no fraction. The deviation 1.5 is expected with
        // two decimals ("1.50"), while the average 301.25 keeps its own digits.
        foreach (var element in new[] { "<Serial_Number>4242</Serial_Number>", "<Name>DELL 7FHHV</Name>", "<Cycle_Count>17</Cycle_Count>",
            "<ePPID>CN0ABC</ePPID>", "<Discharge_Time_mins>90</Discharge_Time_mins>", "<Discharge_Depth_0_5_Pct>12</Discharge_Depth_0_5_Pct>",
            "<Discharge_Temp_Avg>301.25</Discharge_Temp_Avg>", "<Discharge_Temp_Std_Dev>1.50</Discharge_Temp_Std_Dev>",
            "<Discharge_Temp_Max>305</Discharge_Temp_Max>", "<Discharge_Temp_Min>299</Discharge_Temp_Min>",
            "<Charge_Time_mins>0</Charge_Time_mins>", "<BatteryAnalytics>Absent</BatteryAnalytics>", "\t</Battery>\n" })
            Assert.Contains(element, xml);
        Assert.DoesNotContain("Charge_Number_Full_Charge_Sessions", xml);

        xml = platform.Analyzer.GetAnalysisResultBy(platform.Request(Now.AddDays(-1), Now, (int)DDVLITE_ANALYSIS.SMART_NVME_DATA), platform.Collector);
        // The SSD name comes from the disk type and the model from the SMART static info, both on
        // Disk_0. The ePPID comes from the auxiliary storage item, which is stored under a
        // different item id.
        Assert.Contains("\t\t<Name>SSD</Name>\n\t\t<ePPID>CN0SHORT</ePPID>\n\t\t<Model>NVMe PC801</Model>", xml);
    }

    [Fact]
    public void AnalysisWithStartAfterEndIsEmpty()
    {
        using var platform = new Platform();
        platform.Add("Thermal_0", Now.AddHours(-1), new ThermalAnalysis { Location = ThermalLocation.Cpu, TemperatureInCelsius = new() { Latest = 60 } });
        Assert.True(platform.Start());

        // Start and end are swapped, so the result is empty and a log line says so. The call after
        // it runs on the same data with the window the right way round and finds the temperature,
        // so only the window caused the empty result.
        Assert.Empty(platform.Analyzer.GetAnalysisResultBy(platform.Request(Now, Now.AddDays(-1), 1007), platform.Collector));
        Assert.Contains("GetAnalysisResultBy returns an empty result", platform.Log);
        Assert.Contains("<Temp>60</Temp>", platform.Analyzer.GetAnalysisResultBy(platform.Request(Now.AddDays(-1), Now, 1007), platform.Collector));
    }

    [Fact]
    public void SummaryAlertsAreExportedAndTwoSummaryAlertsWaitForAPreviousReport()
    {
        using var platform = new Platform();
        platform.Add("Cpu_total", Now.AddHours(-1), new CpuHighActivityAlert())
            .Add("Disk_0", Now.AddHours(-1), new StorageHighTemperatureAlert { Eppid = "TW0DISK" })
            .Add("Battery_1", Now.AddHours(-1), new BatteryLargeDropCapacityAlert { EPPID = "CN0BATT" });
        Assert.True(platform.Start());
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        // The first summary check, with no previous report recorded, tagged with hardware GUID
        // first.
        var report = platform.Analyzer.CheckSummaryResult(platform.Request(Now.AddDays(-1), Now, hardwareInfo: first));

        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<GandalfAlerts>\n\t<ServiceTag>NonVendor</ServiceTag>\n\t<Alert>", report);
        Assert.Contains("<RuleGuid>{E4E298FA-274D-4D24-82B9-D060240D9BEC}</RuleGuid>", report);
        Assert.Contains("<Path>/DCSA_Summary_Log/Hardware_Info/Smart/ePPID</Path>", report);
        Assert.DoesNotContain("TwoSummaries", report);
        Assert.Contains("this is the first report", platform.Log);
        // The returned report is also written unchanged as the only alert file.
        Assert.Equal(report, File.ReadAllText(Assert.Single(platform.AlertFiles())));
        // The GUID of the report just made is kept, so the next summary can refer back to it.
        Assert.Equal(first, SybeFenAnalyzer.GetLastHardwareInfoGUID());

        // The second check, with a new GUID, finds a previous report and adds the TwoSummaries
        // rule.
        report = platform.Analyzer.CheckSummaryResult(platform.Request(Now.AddDays(-1), Now, hardwareInfo: second));

        Assert.Contains("<RuleType>TwoSummaries</RuleType>", report);
        // The earlier GUID is expected in braces and upper case, as "B" formatting plus ToUpper
        // gives it.
        Assert.Contains($"<Prev_HardwareInfoGuid>{first.ToString("B").ToUpper()}</Prev_HardwareInfoGuid>", report);
        Assert.Contains("<Data>CN0BATT</Data>", report);
        // Each summary check writes its own alert file.
        Assert.Equal(2, platform.AlertFiles().Length);
    }

    [Fact]
    public void PeriodicAlertIsExportedOnlyWhenNewerThanTheLastExport()
    {
        using var platform = new Platform();
        // The bug check lies 2 h back, inside the one-day window passed to both export calls
        // below.
        var bugCheck = Now.AddHours(-2);
        platform.Add("Bsod", bugCheck, new BsodAlert { BsodPeriodicData = new() { BugCheckTime = Timestamp.FromDateTimeOffset(bugCheck), BugCheckString = "0x0000007E" } });
        Assert.True(platform.Start());

        platform.Analyzer.CheckAndExportPeriodicDataAlert(typeof(BsodAlert), Now.AddDays(-1), Now);

        var alert = File.ReadAllText(Assert.Single(platform.AlertFiles()));
        Assert.Contains("<RuleType>PeriodicDataBSOD</RuleType>", alert);
        Assert.Contains("<BugCheck_String>0x0000007E</BugCheck_String>", alert);
        // The export keeps the alert's time as a file time in the registry.
        Assert.Equal(bugCheck.ToFileTime(), SybeFenUtils.GetFileTimestampDataFromTELNEVELRegistry("LastBsodAlertTimeStamp"));

        // The same window again finds only the alert just exported. Its time is not newer than the
        // stored one, so no second file appears.
        platform.Analyzer.CheckAndExportPeriodicDataAlert(typeof(BsodAlert), Now.AddDays(-1), Now);
        Assert.Single(platform.AlertFiles());
    }

    /// <summary>
    /// Timeout is in milliseconds: 60 s for both subscriptions together.
    /// </summary>
    [Fact(Timeout = 60_000)]
    public async Task SubscribedAlertsBecomeFilesNamedWithTheServiceTag()
    {
        using var platform = new Platform();
        platform.Add("Battery_1", Now.AddMinutes(-5), new BatterySoftFailureAlert { ManufacturerAccessCode = 0x1234, Eppid = "CN0ABC" });
        Assert.True(platform.Start());

        async Task<string[]> Subscribe(int files)
        {
            Assert.True(platform.Analyzer.InitAlert("SVC7TAG"));
            // Polls up to 50 times at 100 ms, about 5 s, until the expected number of alert files
            // exists.
            for (var i = 0; i < 50 && platform.AlertFiles().Length < files; i++) await Task.Delay(100);
            Assert.True(platform.Analyzer.StopAlertThread());
            // Stopping a second time, from a thread-pool thread, must also return true.
            Assert.True(await Task.Run(platform.Analyzer.StopAlertThread));
            return platform.AlertFiles();
        }

        var file = Assert.Single(await Subscribe(1));
        // Alert file names must begin with the service tag given to InitAlert.
        Assert.StartsWith("SVC7TAG-DCSA_Alerts_", Path.GetFileName(file).TrimStart('\\'));
        Assert.Contains("<MACode>0x1234</MACode>", File.ReadAllText(file));
        // The stub subscription replays every stored alert when it starts, so subscribing again
        // writes the same alert into a second file.
        Assert.Equal(2, (await Subscribe(2)).Length); // subscribed again after a stop
    }

    [Fact]
    public void UploadIsRefusedAtTheSignatureCheckAndTheUploadTimeIsKept()
    {
        using var platform = new Platform();
        platform.Add("Fan_0", Now.AddMinutes(-5), Fan(2000));
        Assert.True(platform.Start());
        var request = platform.Request(Now.AddDays(-1), Now);

        // SendDailyData is not set yet, so no upload takes place and the last-upload time stays 0.
        platform.Transmission.SendDataToServer(request, platform.Collector, platform.Analyzer);
        Assert.Equal(0, SybeFenUtils.GetFileTimestampDataFromTELNEVELRegistry("LastUploadDataToAstraTimeStamp"));

        SybeFenUtils.SetRegistryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TORRITIX\Torritix.DataVault.DataCollector.SubAgent\UploadConfiguration\",
            "SendDailyData", RegistryValueKind.DWord, 1);
        // With the switch on, the upload gets as far as the signature check and fails there.
        platform.Transmission.SendDataToServer(request, platform.Collector, platform.Analyzer);

        Assert.Contains("Verify file failed: Not allowed upload data to the cloud.", platform.Log);
        // The stub creates the outbox folder only inside TransmitAsync, so its absence shows that
        // nothing was transmitted.
        Assert.False(Directory.Exists(Path.Combine(platform.Folder, "outbox")));
        Assert.Equal(0, SybeFenUtils.GetFileTimestampDataFromTELNEVELRegistry("LastUploadDataToAstraTimeStamp"));
    }

    [Fact]
    public void RestrictionsComeFromThePlatform()
    {
        using var platform = new Platform();
        // Written before Start, with the key names the instrumentation SDK reads.
        File.WriteAllText(Path.Combine(platform.Folder, "DatatypeRestrictions.json"), """{ "blockedDatatypes": ["WWANData"], "throttledDatatypes": ["FanData"] }""");
        Assert.True(platform.Start());

        using var cts = new CancellationTokenSource();
        // This job takes the CancellationTokenSource itself rather than a token.
        var restrictions = platform.Collector.RetrieveDatatypeRestrictions(cts);

        // DatatypeId is a record, so the comparison is by value.
        Assert.Equal([new DatatypeId("WWANData")], restrictions.BlockedDatatypes);
        Assert.Equal([new DatatypeId("FanData")], restrictions.ThrottledDatatypes);
    }

    [Fact]
    public void HardwareInfoGuidIsKeptInTheRegistry()
    {
        using var platform = new Platform();
        Assert.True(platform.Start());
        var guid = Guid.NewGuid();

        // Stored from its string form and read back as a parsed Guid.
        platform.Analyzer.UpdateLastHardwareInfoGUID(guid.ToString());
        Assert.Equal(guid, SybeFenAnalyzer.GetLastHardwareInfoGUID());

        // A registry value that does not parse as a GUID reads back as Guid.Empty instead of
        // throwing.
        SybeFenUtils.SetRegistryValue(SybeFenUtils.TorritixDataVaultKeyName, "LastHardwareInfoGUID", RegistryValueKind.String, "not a guid");
        Assert.Equal(Guid.Empty, SybeFenAnalyzer.GetLastHardwareInfoGUID());
    }
}
