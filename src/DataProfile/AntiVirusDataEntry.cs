using Torritix.TechHub.Datatypes;
using Google.Protobuf;

namespace Torritix.DataVault.DataProfile;

public class AntiVirusDataEntry : EntryDataBase<AntiVirusSummaryData>
{
    protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime, Torritix.TechHub.Sdk.Common.Identifiers.ItemId itemId, ref uint index)
    {
        // Any message other than SecurityProductInfo is reported as not supported, and _entryData
        // is left untouched.
        if (inMsg is not SecurityProductInfo)
        {
            return ParserResult.ParserNotSupported;

        }
        // _entryData goes by ref, so ParseAntiVirusInfo can update this entry's summary directly
        // from the product info and its collection time.
        DataProfileParserExtension.ParseAntiVirusInfo(ref _entryData, (SecurityProductInfo)inMsg, collectionTime);
        return ParserResult.ParserSuccess;
    }
}
