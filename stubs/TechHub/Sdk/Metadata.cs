// Stand-in for the TechHub SDK's datatype metadata: every datatype message names its DatatypeId
// and its kind (collection, analysis, alert) through IMetadataProvider.
using Google.Protobuf.Reflection;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Sdk.Metadata
{
    public interface IDatatypeMetadata
    {
        DatatypeId DatatypeId { get; }
    }

    public interface IMetadataProvider<out TMetadata> where TMetadata : IDatatypeMetadata
    {
        TMetadata Metadata { get; }
    }
}

namespace Torritix.TechHub.Metadata
{
    public interface ICollectionDatatypeMetadata : IDatatypeMetadata
    {
    }

    public sealed class CollectionDatatypeMetadata(MessageDescriptor descriptor) : ICollectionDatatypeMetadata
    {
        public DatatypeId DatatypeId { get; } = new(descriptor.Name);
    }

    public sealed class AnalysisDatatypeMetadata(MessageDescriptor descriptor) : IDatatypeMetadata
    {
        public DatatypeId DatatypeId { get; } = new(descriptor.Name);
    }

    public sealed class AlertDatatypeMetadata(MessageDescriptor descriptor) : IDatatypeMetadata
    {
        public DatatypeId DatatypeId { get; } = new(descriptor.Name);
    }
}
