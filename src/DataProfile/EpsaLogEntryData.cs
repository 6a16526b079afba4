/*
 * Defines the event type codes written into BIOS log records, and the parser that turns an EpsaLog
 * message into such a record. The parser reports success for every EpsaLog and not supported for
 * any other message.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class EventLogType
    {
        public const int Post = 0;
        public const int Temperature = 1;       
        public const int PowerUnit = 9;
        public const int PostError = 15;       
        public const int Unknown = 255;
    }

    public class EpsaLogEntryData : EntryDataBase<BiosLogDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            if (inMsg is EpsaLog)
            {
                _entryData.ParseEpsaLog((EpsaLog)inMsg, collectionTime);
                return ParserResult.ParserSuccess;
            }

            return ParserResult.ParserNotSupported;
        }
    }
}
