/*
 * Unit tests for the static helpers that build alert XML, bound stored times, index disks and
 * batteries, and name thermistors and cables. Each test instance points SYBEFEN_REGISTRY_FILE at a
 * fresh temporary file, so registry values stored by one test are not seen by the next. Private
 * static tables and fields are reached by reflection, and any table a test empties is refilled
 * afterwards. Tests in the assembly run one at a time, which keeps the environment variable, the
 * current culture and the static tables from clashing between tests.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Torritix.DataVault.Analysis;
using Torritix.DataVault.DataProfile;
using Torritix.TechHub.AnalyticsDatatypes;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using DPUtils = Torritix.DataVault.DataProfile.Utils;
using SUtils = Torritix.DataVault.SybeFen.Utils;

namespace SybeFen.Tests;

public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can restore the process-wide variable after the test.
    /// </summary>
    private readonly string? _oldRegistry = Environment.GetEnvironmentVariable("SYBEFEN_REGISTRY_FILE");
    /// <summary>
    /// A new GUID per instance gives each test an empty registry file, which the EPSA test relies
    /// on for its first export.
    /// </summary>
    private readonly string _registry = Path.Combine(Path.GetTempPath(), $"ruletests-{Guid.NewGuid():N}");

    public RuleTests()
    {
        // Gives the static export log a value, taken from an agent built with no plug-ins.
        DataProfileExport.Log = new Torritix.Client.Framework.Agent.Agent(Array.Empty<Torritix.Client.Framework.Common.IFrameworkPlugin>()).CreateLog("test");
        Environment.SetEnvironmentVariable("SYBEFEN_REGISTRY_FILE", _registry);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SYBEFEN_REGISTRY_FILE", _oldRegistry);
        // File.Delete does not throw when the test never wrote a registry value and the file is
        // absent.
        File.Delete(_registry);
    }

    /// <summary>
    /// Runs an append chain on a fresh builder and returns the whole text, so each assertion checks
    /// the complete output.
    /// </summary>
    private static string X(Func<StringBuilder, StringBuilder> append) => append(new StringBuilder()).ToString();

    // AppendElement: tabs, F0/F2 in invariant culture, defaults, empties, SMART markers, tag styles.
    [Fact]
    public void AppendElementFormatsOneElementPerLine()
    {
        var culture = CultureInfo.CurrentCulture;
        // A culture whose decimal separator is a comma; the "3.14" below only passes if formatting
        // ignores the current culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = comma;
        try
        {
            Assert.Equal("\t\t<Int>42</Int>\n", X(s => s.AppendElement(2, "Int", 42)));
            // Depth -1 gives no tabs, and without the flag 3.7 is rounded to "4"; with the flag,
            // 3.14159f prints two decimals.
            Assert.Equal("<F0>4</F0>\n", X(s => s.AppendElement(-1, "F0", 3.7)));
            Assert.Equal("\t<F2>3.14</F2>\n", X(s => s.AppendElement(1, "F2", 3.14159f, true)));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // A null value writes its default when one is given and nothing otherwise; an empty
        // element name also writes nothing.
        Assert.Equal("\t<D>7</D>\n", X(s => s.AppendElement(1, "D", (int?)null, defaultValue: 7)));
        Assert.Equal("", X(s => s.AppendElement(1, "N", (int?)null)));
        Assert.Equal("", X(s => s.AppendElement(1, "N", (int?)null, neverExportEmpty: true)));
        Assert.Equal("", X(s => s.AppendElement(1, "", 5)));
        // With ignoreSpecialValues, ulong.MaxValue and byte 255 are dropped while 254 is kept;
        // without the flag, MaxValue is printed in full.
        Assert.Equal("", X(s => s.AppendElement(2, "Raw", ulong.MaxValue, ignoreSpecialValues: true)));
        Assert.Equal("\t\t<Raw>18446744073709551615</Raw>\n", X(s => s.AppendElement(2, "Raw", ulong.MaxValue)));
        Assert.Equal("", X(s => s.AppendElement(2, "Worst", (byte)255, ignoreSpecialValues: true)));
        Assert.Equal("\t\t<Worst>254</Worst>\n", X(s => s.AppendElement(2, "Worst", (byte)254, ignoreSpecialValues: true)));
        // Both empty-string "E" elements and the element with an empty name are omitted, and
        // OnlyStartTag and OnlyEndTag write the bare open and close lines at their depth.
        Assert.Equal("\t<Alert>\n\t\t<S>abc</S>\n\t\t<S>x</S>\n\t\t<Detail>\n\t\t</Detail>\n\t</Alert>\n", X(s => s
            .AppendElement(1, "Alert").AppendElement(2, "S", "abc").AppendElement(2, "S", (string?)null, defaultValue: "x")
            .AppendElement(2, "E", "").AppendElement(2, "E", "", neverExportEmpty: true).AppendElement(2, "", "v")
            .AppendElement(2, "Detail", DPUtils.ExportStyle.OnlyStartTag).AppendElement(2, "Detail", DPUtils.ExportStyle.OnlyEndTag)
            .AppendElement(1, "Alert", DPUtils.ExportStyle.OnlyEndTag)));
    }

    /// <summary>
    /// The private install time; a time that is not kept is moved to whichever is later, this time
    /// or seven days ago.
    /// </summary>
    private static DateTime Install => (DateTime)typeof(SUtils).GetField("InstallDateTimeUtc", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    // Stored time → itself when in the last 7 days (FILETIME or Unix seconds), else the lower bound; a timestamp is valid only after it.
    [Theory]
    [InlineData("filetime", -1, true)]
    [InlineData("unix", -1, true)]
    [InlineData("filetime", 1, false)]
    [InlineData("filetime", -8, false)]
    [InlineData("zero", 0, false)]
    [InlineData("negative", 0, false)]
    public void StoredTimesAreKeptOnlyWithinTheLastSevenDays(string form, int days, bool kept)
    {
        var before = DateTimeOffset.UtcNow;
        // Truncated to whole seconds, so the FILETIME and Unix-seconds forms convert back to the
        // same instant.
        var time = DateTimeOffset.FromUnixTimeSeconds(before.AddDays(days).ToUnixTimeSeconds());
        long stored = form switch { "filetime" => time.ToFileTime(), "unix" => time.ToUnixTimeSeconds(), "zero" => 0, _ => -1 };
        var adjusted = SUtils.AdjustLastDatetimeToValidRange(stored);
        var after = DateTimeOffset.UtcNow;
        if (kept) Assert.Equal(time, adjusted);
        else Assert.InRange(adjusted, new[] { before.AddDays(-7), Install }.Max(), new[] { after.AddDays(-7), Install }.Max());
        // The comparison is strict: the adjusted time itself is refused, and one second later is
        // accepted.
        Assert.False(SUtils.IsTimestampValid(adjusted.ToTimestamp(), stored));
        Assert.True(SUtils.IsTimestampValid(adjusted.AddSeconds(1).ToTimestamp(), stored));
    }

    private static void WithEmptyTable(string table, Action test)
    {
        // Clears the private static table so that indexes start afresh, then puts the saved
        // entries back even if the test fails.
        var map = (Dictionary<ItemId, uint>)typeof(DataProfileParserExtension).GetField(table, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var saved = map.ToList();
        map.Clear();
        try { test(); }
        finally { map.Clear(); foreach (var (k, v) in saved) map.Add(k, v); }
    }

    /// <summary>
    /// Returns the success flag and the index out-value together.
    /// </summary>
    private static (bool, uint) Disk(string id) => (new ItemId(id).GetDiskNumberByItemID(out var i), i);
    private static (bool, uint) Battery(string id) => (new ItemId(id).GetBatteryNumberByItemID(out var i), i);

    // Disks: 0-based, an id and its extensions share an index, an id matching two disks is refused; batteries: 1-based, at most two.
    [Fact]
    public void ItemIdsGetStableIndexes()
    {
        WithEmptyTable("SmartSummaryItemIdToIndex", () =>
        {
            Assert.Equal((true, 0u), Disk("RuleDisk1"));
            Assert.Equal((true, 1u), Disk("RuleDisk2"));
            Assert.Equal((true, 0u), Disk("RuleDisk1"));
            // An id with a ":Smart" suffix gets the same index as RuleDisk2.
            Assert.Equal((true, 1u), Disk("RuleDisk2:Smart"));
            // "RuleDisk" matches both RuleDisk1 and RuleDisk2, so it is refused; the next new disk
            // still gets index 2.
            Assert.Equal((false, 0u), Disk("RuleDisk"));
            Assert.Equal((true, 2u), Disk("RuleDisk3"));
        });
        WithEmptyTable("BatterySummaryItemIdToIndex", () =>
        {
            Assert.Equal((true, 1u), Battery("RuleBattery1"));
            Assert.Equal((true, 2u), Battery("RuleBattery2"));
            Assert.Equal((true, 1u), Battery("RuleBattery1"));
            // A third battery is refused but reports 3, the index it would have had.
            Assert.Equal((false, 3u), Battery("RuleBattery3"));
            Assert.Equal((true, 2u), Battery("RuleBattery2"));
        });
    }

    // EPSA alert: diagnostic version range named in <Descr>, error code split device:code, exported once per timestamp.
    [Theory]
    [InlineData(0x0300u, "MpMemory")]
    [InlineData(0x2FFFu, "TorritixDiag")]
    [InlineData(0x3000u, "PSA")]
    [InlineData(0x9999u, "Unreleased")]
    [InlineData(0x1000u, "Unknown")]
    public void EpsaAlertNamesTheDiagnosticRange(uint version, string name)
    {
        var time = DateTimeOffset.UtcNow.AddMinutes(-1);
        var alert = new StampedAlertDatatypeItem(new ItemId("EPSA"), time, new EpsaScanFailureAlert
        { Timestamp = time.ToTimestamp(), DiagnosticVersion = version, ErrorCode = 0x0001_00AB, ValidationCode = "VC7", Description = "Memory test failed" });
        var xml = AlertParser.ParseCommonPeriodicDataAlert(alert);
        Assert.StartsWith("\t<Alert>\n", xml);
        Assert.Contains("\t\t<RuleType>PeriodicDataEPSA</RuleType>\n", xml);
        Assert.Contains("\t\t<Message>EPSA Scan Failure</Message>\n\t\t<PeriodicDataEPSA>\n", xml);
        // The version is printed as four hex digits, for example 0x2FFF gives "V2FFF" named
        // TorritixDiag and 0x3000 gives "V3000" named PSA.
        Assert.Contains($"\t\t\t<Descr>Fail {name} V{version:X4} Error 0001:00AB. Validate Code : VC7 Memory test failed</Descr>\n\t\t\t<ErrorCode>0001:00AB</ErrorCode>\n\t\t\t<ValidationCode>VC7</ValidationCode>\n\t\t</PeriodicDataEPSA>\n\t</Alert>\n", xml);
        // The export stores the alert time as a FILETIME in the temporary registry file.
        Assert.Equal(time.ToFileTime(), SUtils.GetFileTimestampDataFromTELNEVELRegistry("LastBiosLogAlertTimeStamp"));
        // Against that stored time, the same alert is no longer newer, so a second parse yields an
        // empty string.
        Assert.Equal("", AlertParser.ParseCommonPeriodicDataAlert(alert));
    }

    // Thermistor locations and cable names/states map to fixed report strings, with a fallback for unknown values.
    [Fact]
    public void ThermistorAndCableNamesAreFixed()
    {
        // Parses one reading into a fresh entry and returns only its location string.
        string Location(ThermalLocation l)
        {
            var entry = new ThermistorSummaryEntry();
            uint index = 0;
            entry.ParseThermistorSummaryData(new ThermalInfo { Location = l, TemperatureInCelsius = 40 }, 1, ref index);
            return entry.Location;
        }
        Assert.Equal("CPU Thermistor", Location(ThermalLocation.Cpu));
        Assert.Equal("SODIMM2 Thermistor", Location(ThermalLocation.Sodimm2));
        Assert.Equal("Unknown Thermistor", Location(ThermalLocation.Unknown));
        // A value outside the enum gives "Undefined", which differs from the "Unknown" given for
        // ThermalLocation.Unknown.
        Assert.Equal("Undefined Thermistor", Location((ThermalLocation)99));
        Assert.Equal("PowerSupply", CableName.PowerSupply.GetReportString());
        Assert.Equal("CPU", CableName.Cpu.GetReportString());
        Assert.Equal("LCDCable", CableName.Lcdcable.GetReportString());
        Assert.Equal("SATAorPATACable", CableName.SatAorPatAcable.GetReportString());
        // Unspecified names and undefined states both map to an empty string.
        Assert.Equal("", CableName.Unspecified.GetReportString());
        Assert.Equal("NotInstalled", CableState.NotInstalled.GetReportString());
        Assert.Equal("Off", CableState.Off.GetReportString());
        Assert.Equal("", ((CableState)99).GetReportString());
    }
}
