// Stand-in for the TechHub SDK's helpers: datatype names and message type changes.
using Google.Protobuf;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class DatatypeNameResolver
    {
        public static string GetName(DatatypeId datatypeId) => datatypeId.Value;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class MessageExtensions
    {
        public static T ChangeType<T>(this IMessage message) where T : IMessage => (T)message;
    }
}
