// Stand-in for the TechHub collection datatypes' metadata: each datatype message names its DatatypeId.
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Metadata;
namespace Torritix.TechHub.Datatypes
{
    public sealed partial class AmdGraphicDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class AmdGraphicStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ApplicationCrashEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BatteryAnalyticsData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BatteryDynamicData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BatteryStaticData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BiosInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BiosIqGenericEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BiosLedBiosLog : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BluetoothDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BluetoothStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BsodEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class BuiltInDisplayInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class CableInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ChargerDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class CpuDynamicData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class CpuStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class DiagnosticPerformanceEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class DimmInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class DriverInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class EpsaLog : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class FanData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class InstalledApplicationInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class LANDynamicData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class LANStaticData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class LidStateChangeEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class LogicalDriveDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class LogicalDriveStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class MemoryDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class MemoryStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ModernStandbyData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class MonitorInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class NvidiaGraphicDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class NvidiaGraphicStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class NvmeIdentifyControllerData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class OperatingSystemInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class OsBootInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class OsRestartShutdownInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class OSSystemPerf : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class PhysicalDiskDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class PhysicalDiskStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class PowerBiosLog : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class PowerPlan : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class PowerSource : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ProgressBiosLog : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SecurityProductInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SmartDynamicInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SmartNvmeInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SmartStaticInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SmiOccurrence : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SystemboardInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class SystemInformation : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ThermalBiosLog : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class ThermalInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class UpdateInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class VideoAdapterInfo : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WERBsodEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WiFiConnectEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WirelessSecurityEvent : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WLANDynamicData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WLANStaticData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
    public sealed partial class WWANData : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
}
namespace Torritix.TechHub.Datatypes.DeviceQuery
{
    public sealed partial class AuxiliaryStorageItem : IMetadataProvider<CollectionDatatypeMetadata> { public CollectionDatatypeMetadata Metadata => new(Descriptor); }
}
