/*
 * Turns a SMART NVMe message into NVMe health data for the profile, keyed by the disk number read
 * from the item id, and reports whether the message was handled.
 */
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.DataVault.DataProfile
{
    public class NvmeHealthInfoDataEntry : EntryDataBase<NvmeHealthInfoDataProfile>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime, ItemId itemId, ref uint index)
        {
            // A wrong message type and an item id with no disk number both give
            // ParserNotSupported, and nothing is written.
            if ((inMsg is not SmartNvmeInfo nvmeInfo) || !DataProfileParserExtension.GetDiskNumberByItemID(itemId, out uint diskNumber))
            {
                return ParserResult.ParserNotSupported;
            }

            DataProfileParserExtension.ParseNvmeHealthInfo(ref _entryData, nvmeInfo, collectionTime, diskNumber);
            return ParserResult.ParserSuccess;
        }
    }
}
