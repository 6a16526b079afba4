/*
 * Parses thermal readings into periodic thermistor data one index at a time, and holds the upper
 * bound on that index, which the summary parser shares.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class Constants
    {
        /// <summary>
        /// Highest accepted thermal index; the checks use greater-than, so indexes 0 to 12 are
        /// parsed and 13 or above are skipped.
        /// </summary>
        public const int ThermalIndexMax = 12;
    }
    public class ThermistorPeriodicDataEntry : EntryDataBase<ThermistorPeriodicEntry>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage protobuf, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if (protobuf is not ThermalInfo thermalInfo)
            {
                return ParserResult.ParserNotSupported;
            }
            if (index > Constants.ThermalIndexMax)
            {
                DataProfileExport.Log.Debug($"{nameof(ThermistorPeriodicDataEntry)}: skip data {index}");
                return ParserResult.ParserSkip;
            }
            // index is passed by ref, so the helper may change it for the caller.
            DataProfileParserExtension.ParseThermistorPeriodicData(ref _entryData, thermalInfo, collectionTime, ref index);
            return ParserResult.ParserSuccess;
        }
    }
}
