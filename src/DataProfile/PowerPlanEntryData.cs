/*
 * Fills the power plan profile from a PowerPlan message stamped with its collection time; any
 * other message type is reported as unsupported and the entry data is left untouched.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class PowerPlanEntryData : EntryDataBase<PowerPlanDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if (inMsg is not PowerPlan powerPlan)
            {
                return ParserResult.ParserNotSupported;
            }
            DataProfileParserExtension.ParsePowerPlan(ref _entryData, powerPlan, collectionTime);
            return ParserResult.ParserSuccess;
        }
    }
}
