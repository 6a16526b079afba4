/*
 * Parses thermal readings into thermistor summary data, with the same type check and index bound
 * as the periodic parser.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class ThermistorSummaryDataEntry : EntryDataBase<ThermistorSummaryEntry>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage protobuf, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if (protobuf is not ThermalInfo thermalInfo)
            {
                return ParserResult.ParserNotSupported;
            }
            // An index above ThermalIndexMax is logged at debug level and returned as ParserSkip
            // rather than unsupported, since the message type itself was accepted.
            if (index > Constants.ThermalIndexMax)
            {
                DataProfileExport.Log.Debug($"{nameof(ThermistorSummaryDataEntry)}: skip data {index}");
                return ParserResult.ParserSkip;
            }
            DataProfileParserExtension.ParseThermistorSummaryData(ref _entryData, thermalInfo, collectionTime, ref index);
            return ParserResult.ParserSuccess;
        }
    }
}
