/*
 * Converts a CableInfo message into a cable entry and reports other message types as not
 * supported.
 */
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;

namespace Torritix.DataVault.DataProfile
{
    public class CableEntryData : EntryDataBase<CableDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            if (inMsg is CableInfo)
            {
                _entryData.ParseCableInfo((CableInfo)inMsg, collectionTime);
                // A cable whose name is still null or empty after parsing is skipped rather than
                // emitted as an entry.
                if(string.IsNullOrEmpty(_entryData.CableName))
                    return ParserResult.ParserSkip;
                return ParserResult.ParserSuccess;
            }

            return ParserResult.ParserNotSupported;
        }
    }
}
