/*
 * Fills the update summary profile from an UpdateInfo message and its collection time; other
 * message types are unsupported.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class UpdateSummaryEntryData : EntryDataBase<UpdateSummaryDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if (inMsg is not UpdateInfo updateInfo)
            {
                return ParserResult.ParserNotSupported;
            }
            // Unlike the thermistor parsers, index is passed by value with no upper bound check,
            // so the caller's index stays as it was.
            DataProfileParserExtension.ParseUpdateInfo(ref _entryData, updateInfo, collectionTime, index);
            return ParserResult.ParserSuccess;      
        }
    }
}
