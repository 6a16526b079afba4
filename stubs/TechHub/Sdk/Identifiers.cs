// Stand-in for the TechHub SDK's identifiers.
using System;

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>A datatype's id: its message name.</summary>
    public sealed record DatatypeId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record ItemId(string Value)
    {
        public static ItemId All { get; } = new("*");
        public bool IsAll => Value == All.Value;
        public override string ToString() => Value;
    }

    public sealed record ClientAppId(string Value)
    {
        public override string ToString() => Value;
    }

    public sealed record TransmissionId(string Value)
    {
        public override string ToString() => Value;
    }
}
