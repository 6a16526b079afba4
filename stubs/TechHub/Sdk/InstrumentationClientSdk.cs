// Stand-in for the TechHub Instrumentation client SDK: collected data, periodic collection requests, datatype restrictions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Instrumentation;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Common.Utilities
{
    public sealed record DatatypeRestrictions(IReadOnlyList<DatatypeId> BlockedDatatypes, IReadOnlyList<DatatypeId> ThrottledDatatypes);
}

namespace Torritix.TechHub.Instrumentation
{
    public interface IClientRequestHandler;

    public sealed record PeriodicCollectionRequest(string Id, string Datatype, string ItemId, TimeSpan Period, TimeSpan Duration)
    {
        private static readonly object Sync = new();
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
        private string _file = "";

        public Task<bool> CancelAsync() => Task.FromResult(Update(_file, list => list.RemoveAll(r => r.Id == Id) > 0));

        internal static List<PeriodicCollectionRequest> Read(string file)
        {
            lock (Sync)
            {
                var list = File.Exists(file) ? JsonSerializer.Deserialize<List<PeriodicCollectionRequest>>(File.ReadAllText(file), Json)! : [];
                list.ForEach(r => r._file = file);
                return list;
            }
        }

        internal static bool Update(string file, Func<List<PeriodicCollectionRequest>, bool> change)
        {
            lock (Sync)
            {
                var list = Read(file);
                var changed = change(list);
                if (changed)
                    File.WriteAllText(file, JsonSerializer.Serialize(list, Json));
                return changed;
            }
        }
    }
}

namespace Torritix.TechHub.Client.Instrumentation
{
    public sealed class StampedCollectionDatatypeItem(ItemId itemId, DateTimeOffset timestamp, IMessage value) : StampedDatatypeItem(itemId, timestamp, value)
    {
        public IDatatypeItem ToCollectionDatatypeItem() => this;
    }

    public sealed class InstrumentationClientSdk(string dataFolder) : BaseClientSdk<IClientRequestHandler>(dataFolder)
    {
        private string RequestsFile => Path.Combine(DataFolder, "PeriodicCollectionRequests.json");

        public IAsyncEnumerable<StampedDatatypeItem<T>> CollectDatatypeAsync<T>(ItemId itemId, TimeSpan maximumAge, CancellationToken ct) where T : class, IMessage<T>, new()
            => Newest(typeof(T), itemId, maximumAge, (i, t, v) => new StampedDatatypeItem<T>(i, t, (T)v), ct);

        public IAsyncEnumerable<StampedCollectionDatatypeItem> CollectDatatypeAsync(Type datatype, ItemId itemId, TimeSpan maximumAge, CancellationToken ct)
            => Newest(datatype, itemId, maximumAge, (i, t, v) => new StampedCollectionDatatypeItem(i, t, v), ct);

        public IAsyncEnumerable<StampedDatatypeItem<T>> RetrieveDataAsync<T>(ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, CancellationToken ct) where T : class, IMessage<T>, new()
            => Stored(typeof(T), itemId, startTime, endTime, (i, t, v) => new StampedDatatypeItem<T>(i, t, (T)v), ct);

        public Task<PeriodicCollectionRequest> StartPeriodicCollectionRequestAsync(Type datatype, ItemId itemId, TimeSpan period, TimeSpan duration, CancellationToken ct)
        {
            var request = new PeriodicCollectionRequest(Guid.NewGuid().ToString(), DescriptorOf(datatype).Name, itemId.Value, period, duration);
            PeriodicCollectionRequest.Update(RequestsFile, list => { list.Add(request); return true; });
            return Task.FromResult(request);
        }

        public IAsyncEnumerable<PeriodicCollectionRequest> RetrievePeriodicCollectionRequestAsync(Type datatype, ItemId itemId, CancellationToken ct)
        {
            var name = DescriptorOf(datatype).Name;
            return Stream(() => PeriodicCollectionRequest.Read(RequestsFile).Where(r => r.Datatype == name && (itemId.IsAll || r.ItemId == itemId.Value)), ct);
        }

        public Task<DatatypeRestrictions> GetCurrentDatatypeRestrictionsAsync(CancellationToken ct)
        {
            var file = Path.Combine(DataFolder, "DatatypeRestrictions.json");
            var node = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
            List<DatatypeId> ids(string name) => node?[name]?.AsArray().Select(n => new DatatypeId(n!.GetValue<string>())).ToList() ?? [];
            return Task.FromResult(new DatatypeRestrictions(ids("blockedDatatypes"), ids("throttledDatatypes")));
        }
    }
}
