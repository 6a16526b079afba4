/*
 * Records SMI occurrence data with its collection time into the periodic entry; item id and index
 * are ignored, so every SmiOccurrence message goes to this instance's entry data.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class SmiOccurrenceEntryData : EntryDataBase<SmiOccurrencePeriodicEntry>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage protobuf, ulong collectionTime, ItemId itemId, ref uint index)
        {
            if (protobuf is not SmiOccurrence so)
            {
                return ParserResult.ParserNotSupported;
            }
            DataProfileParserExtension.ParseSmiOccurrence(ref _entryData, so, collectionTime);
            return ParserResult.ParserSuccess;
        }
    }
}
