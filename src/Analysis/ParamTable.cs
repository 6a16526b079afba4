using System;
using System.Collections.Generic;

namespace Torritix.DataVault.Analysis
{
    /// <summary>
    /// The DPS parameters that the analysis reports export: every parameter is enabled.
    /// </summary>
    public static class ParamTable
    {
        /// <summary>
        /// Filled from every declared member of DpsParams, so IsEnabled is true for any named value
        /// and false only for an integer cast to DpsParams that names no member.
        /// </summary>
        private static readonly HashSet<DpsParams> EnabledParams = new(Enum.GetValues<DpsParams>());

        public static bool IsEnabled(DpsParams param) => EnabledParams.Contains(param);
    }
}
