using System;
using System.Text;
using Torritix.DataVault.DataProfile;

namespace Torritix.DataVault.Analysis;

public static class ReportExtensions
{
    /// <summary>
    /// The delegate runs only when condition is true; otherwise the builder comes back unchanged.
    /// The delegate should return this same builder so chaining continues on it.
    /// </summary>
    public static StringBuilder AppendIf(this StringBuilder result, bool condition, Func<StringBuilder> append)
        => condition ? append() : result;

    /// <summary>
    /// Appends average, standard deviation, maximum and minimum; averageName names the average's element
    /// ("X_Avg"), the others are named after it ("X_Std_Dev", "X_Max", "X_Min").
    /// </summary>
    public static StringBuilder AppendStatisticsToReport(this StringBuilder result, string averageName, double? average,
        double? standardDeviation, double? maximum, double? minimum)
    {
        // A trailing "_Avg" is stripped, so "Cpu_Avg" yields "Cpu_Std_Dev", "Cpu_Max" and
        // "Cpu_Min". A name without the suffix is used whole, so "Cpu" also gives "Cpu_Std_Dev".
        var name = averageName.EndsWith("_Avg") ? averageName[..^"_Avg".Length] : averageName;
        // Only the average and the standard deviation get the float format flag; maximum and
        // minimum use AppendElement's default formatting.
        return result.AppendElement(Utils.TwoTabs, averageName, average, Utils.EnableFloatFormat)
            .AppendElement(Utils.TwoTabs, name + "_Std_Dev", standardDeviation, Utils.EnableFloatFormat)
            .AppendElement(Utils.TwoTabs, name + "_Max", maximum)
            .AppendElement(Utils.TwoTabs, name + "_Min", minimum);
    }
}
