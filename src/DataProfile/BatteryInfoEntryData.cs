/*
 * Converts a BatteryDynamicData message into a battery info entry, and reports any other message
 * type as not supported. The index is passed on by reference, so the callee may change it for the
 * caller.
 */
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;
using Torritix.TechHub.Datatypes;

namespace Torritix.DataVault.DataProfile
{
    public class BatteryInfoEntryData : EntryDataBase<BatteryInfoDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            if (inMsg is BatteryDynamicData)
            {
                _entryData.ParseBatteryDynamicData((BatteryDynamicData)inMsg, collectionTime, ref index);
                return ParserResult.ParserSuccess;
            }
            return ParserResult.ParserNotSupported;
        }
    }   
}
