/*
 * Stores readings from a SMART dynamic-info message into the disk temperature profile for the disk
 * named by the item id, returning unsupported when either the message type or the disk lookup
 * fails.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class SmartDiskTemperatureDataEntry : EntryDataBase<SmartDiskTemperatureDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if ((inMsg is not SmartDynamicInfo info) || !DataProfileParserExtension.GetDiskNumberByItemID(itemId, out uint diskNumber))
            {
                return ParserResult.ParserNotSupported;
            }
            // _entryData is passed by ref so the helper can update the entry in place.
            DataProfileParserExtension.ParseSmartDiskTemperature(ref _entryData, info, collectionTime, diskNumber);
            return ParserResult.ParserSuccess;
        }
    }
}
