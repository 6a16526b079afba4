/*
 * Declares Bluetooth flag values 1, 2 and 4, which sit in distinct bits and can be OR-ed together.
 * Also declares a Bluetooth entry parser that reports every message as not supported, so no
 * message yields a Bluetooth entry here.
 */
using Torritix.TechHub.Sdk.Common.Identifiers;
using Google.Protobuf;
using Torritix.TechHub.Datatypes;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.DataVault.DataProfile
{
    public class BluetoothFlags
    {
        public const byte BluetoothFlagsValid = 1;
        public const byte BluetoothFlagsradioOn = 2;
        public const byte BluetoothFlagsConnected = 4;
    }

    public class BluetoothDataEntry : EntryDataBase<BluetoothSummaryData>
    {
        protected override ParserResult ParseProtoBufDataImpl(IMessage inMsg, ulong collectionTime,
            ItemId itemId,
            ref uint index)
        {
            return ParserResult.ParserNotSupported;
        }
    }
}
