// Stand-in for the TechHub Transmission client SDK: a transmission is written as one JSON file into <data folder>/outbox/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Transmission;

namespace Torritix.TechHub.Transmission
{
    public interface IClientRequestHandler;
}

namespace Torritix.TechHub.Common
{
    public enum Priority { Critical, High }

    public sealed record TransmissionConfiguration(int SchemaId, int SchemaVersion, int DataClassification, Priority Priority, byte[] CertificateHash);

    public sealed class PayloadUnit(DatatypeId datatypeId, IEnumerable<IDatatypeItem> items)
    {
        public abstract record PayloadStatus;
        public sealed record Success : PayloadStatus;
        public sealed record Failure : PayloadStatus;

        public DatatypeId DatatypeId { get; } = datatypeId;
        public IEnumerable<IDatatypeItem> Items { get; } = items;
        public PayloadStatus? Status { get; init; }
    }
}

namespace Torritix.TechHub.Client.Transmission
{
    public sealed class TransmissionClientSdk(string dataFolder) : BaseClientSdk<IClientRequestHandler>(dataFolder)
    {
        public async Task<TransmissionId> TransmitAsync(IEnumerable<PayloadUnit> payloadUnits, TransmissionConfiguration configuration, CancellationToken ct)
        {
            var id = new TransmissionId(Guid.NewGuid().ToString());
            var transmission = new JsonObject
            {
                ["transmissionId"] = id.Value,
                ["schemaId"] = configuration.SchemaId,
                ["schemaVersion"] = configuration.SchemaVersion,
                ["dataClassification"] = configuration.DataClassification,
                ["priority"] = configuration.Priority.ToString(),
                ["certificateHash"] = Convert.ToBase64String(configuration.CertificateHash),
                ["payloadUnits"] = new JsonArray(payloadUnits.Select(unit => (JsonNode)new JsonObject
                {
                    ["datatypeId"] = unit.DatatypeId.Value,
                    ["status"] = unit.Status?.GetType().Name,
                    ["items"] = new JsonArray(unit.Items.Select(item => (JsonNode)new JsonObject
                    {
                        ["itemId"] = item.ItemId.Value,
                        ["timestamp"] = item.Timestamp.UtcDateTime.ToString("O"),
                        ["value"] = JsonNode.Parse(JsonFormatter.Default.Format(item.Value)),
                    }).ToArray()),
                }).ToArray()),
            };
            var outbox = Directory.CreateDirectory(Path.Combine(DataFolder, "outbox"));
            await File.WriteAllTextAsync(Path.Combine(outbox.FullName, id + ".json"), transmission.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
            return id;
        }
    }
}
