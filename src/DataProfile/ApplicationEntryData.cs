/*
 * Turns collected protobuf messages into application summary and application crash entries. The
 * summary parser drops any entry with no name, or with a name already seen. It checks names
 * against a static list of name bytes that every instance shares, and clears that list whenever a
 * call arrives with index 0, so each pass starts from an empty list. Crash messages go to
 * ParseApplicationCrashEvent, and its result is returned as is.
 */
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;

namespace Torritix.DataVault.DataProfile
{
    internal static class ApplicationEntryDataCache
    {
        public static List<byte[]> Records = new List<byte[]>();
    }

    public class ApplicationSummaryEntryData : EntryDataBase<ApplicationSummaryDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            if (0 == index)
            {
                ApplicationEntryDataCache.Records.Clear();
            }
            if (inMsg is InstalledApplicationInfo)
            {
                _entryData.ParseInstalledApplicationInfo((InstalledApplicationInfo)inMsg, collectionTime);
                if (_entryData.Name == null || ApplicationEntryDataCache.Records.Any(x => x.SequenceEqual(_entryData.Name)))
                    return ParserResult.ParserSkip;
                // Count is read before Add, so the first accepted name gets 0 in the upper 16
                // bits; the third gets 19 | (2 << 16) = 0x00020013.
                _entryData.EntryHdr.SubCode = 19u | ((uint)ApplicationEntryDataCache.Records.Count << 16);
                ApplicationEntryDataCache.Records.Add(_entryData.Name);
                return ParserResult.ParserSuccess;
            }

            return ParserResult.ParserNotSupported;
        }
    }

    public class ApplicationCrashEntryData : EntryDataBase<ApplicationCrashDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            if (inMsg is ApplicationCrashEvent crashInfo)
            {
                return DataProfileParserExtension.ParseApplicationCrashEvent(ref _entryData, crashInfo);
            }

            return ParserResult.ParserNotSupported;
        }
    }
}
