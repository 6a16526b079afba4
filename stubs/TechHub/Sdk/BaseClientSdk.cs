// Stand-in for the TechHub SDK's client base: the platform ("DTP") is a data folder of one JSON file per datatype.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Exceptions.Configuration;

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public interface IDatatypeItem
    {
        ItemId ItemId { get; }
        DateTimeOffset Timestamp { get; }
        IMessage Value { get; }
    }
}

namespace Torritix.TechHub.Sdk.BaseClientSdk
{
    public enum DtpStatus { Down, Up, Available = Up, Registered = Up }

    public sealed class DtpAvailabilityEventArgs(DtpStatus status) : EventArgs
    {
        public DtpStatus Status { get; } = status;
    }

    public class StampedDatatypeItem(ItemId itemId, DateTimeOffset timestamp, IMessage value) : IDatatypeItem
    {
        public ItemId ItemId { get; } = itemId;
        public DateTimeOffset Timestamp { get; } = timestamp;
        public IMessage Value { get; } = value;
    }

    public class StampedDatatypeItem<T>(ItemId itemId, DateTimeOffset timestamp, T value) : StampedDatatypeItem(itemId, timestamp, value) where T : IMessage
    {
        public new T Value => (T)base.Value;
    }

    public sealed class Subscription(CancellationTokenSource cancellation)
    {
        public Task<bool> CancelAsync()
        {
            cancellation.Cancel();
            return Task.FromResult(true);
        }
    }

    public abstract class BaseClientSdk<TClientRequestHandler>(string dataFolder) : IAgentPlugin where TClientRequestHandler : class
    {
        private int _registered;
        protected string DataFolder { get; } = dataFolder;

        public event EventHandler<DtpAvailabilityEventArgs>? DtpAvailabilityChanged
        {
            add => Task.Run(async () => value?.Invoke(this, new DtpAvailabilityEventArgs(await GetDtpStatusAsync())));
            remove { }
        }

        public AgentPluginInfo GetAgentPluginInfo() => new(GetType().Name);

        public Task<DtpStatus> GetDtpStatusAsync() => Task.FromResult(Directory.Exists(DataFolder) ? DtpStatus.Up : DtpStatus.Down);

        public Task InitializeAsync(ClientAppId clientAppId, CancellationToken ct) => Interlocked.Exchange(ref _registered, 1) == 0
            ? Task.CompletedTask : Task.FromException(new ClientAlreadyRegisteredException($"{GetType().Name}: client {clientAppId} is already registered."));

        public Task<bool> UnregisterAsync(CancellationToken ct) => Interlocked.Exchange(ref _registered, 0) == 1
            ? Task.FromResult(true) : Task.FromException<bool>(new ClientNotRegisteredException($"{GetType().Name}: no client is registered."));

        protected static MessageDescriptor DescriptorOf(Type datatype) => ((IMessage)Activator.CreateInstance(datatype)!).Descriptor;

        protected IEnumerable<(ItemId ItemId, DateTimeOffset Timestamp, IMessage Value)> Load(Type datatype, ItemId itemId)
        {
            var descriptor = DescriptorOf(datatype);
            var file = Path.Combine(DataFolder, descriptor.Name + ".json");
            if (!File.Exists(file))
                yield break;
            foreach (var node in JsonNode.Parse(File.ReadAllText(file))!.AsArray())
            {
                var id = new ItemId(node!["itemId"]!.GetValue<string>());
                if (itemId.IsAll || id == itemId)
                    yield return (id, node["timestamp"]!.GetValue<DateTimeOffset>(), JsonParser.Default.Parse(node["value"]!.ToJsonString(), descriptor));
            }
        }

        protected IAsyncEnumerable<TItem> Newest<TItem>(Type datatype, ItemId itemId, TimeSpan maximumAge, Func<ItemId, DateTimeOffset, IMessage, TItem> stamp, CancellationToken ct)
            => Stream(() => Load(datatype, itemId).Where(e => maximumAge == TimeSpan.Zero || e.Timestamp >= DateTimeOffset.UtcNow - maximumAge)
                .GroupBy(e => e.ItemId).Select(g => g.MaxBy(e => e.Timestamp)).Select(e => stamp(e.ItemId, e.Timestamp, e.Value)), ct);

        protected IAsyncEnumerable<TItem> Stored<TItem>(Type datatype, ItemId itemId, DateTimeOffset from, DateTimeOffset to, Func<ItemId, DateTimeOffset, IMessage, TItem> stamp, CancellationToken ct)
            => Stream(() => Load(datatype, itemId).Where(e => e.Timestamp >= from && e.Timestamp <= to).Select(e => stamp(e.ItemId, e.Timestamp, e.Value)), ct);

        protected static async IAsyncEnumerable<T> Stream<T>(Func<IEnumerable<T>> source, [EnumeratorCancellation] CancellationToken ct)
        {
            await Task.Yield();
            foreach (var item in source())
            {
                ct.ThrowIfCancellationRequested();
                yield return item;
            }
        }
    }
}
