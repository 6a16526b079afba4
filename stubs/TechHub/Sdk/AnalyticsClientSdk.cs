// Stand-in for the TechHub Analytics client SDK: analyses and alerts read from the data folder, alert subscriptions.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;

namespace Torritix.TechHub.Analytics
{
    public interface IClientRequestHandler;
}

namespace Torritix.TechHub.Metadata.Interfaces
{
    public interface IAlertParameters;
    public sealed record ReallocatedSectorCountIncreasedAlertParameters(int Threshold, int Limit) : IAlertParameters;
    public sealed record ReallocatedSectorCountTooHighAlertParameters(int Threshold, int Limit) : IAlertParameters;
    public sealed record ReallocatedSectorCountCrossThresholdAlertParameters(int Threshold) : IAlertParameters;
    public sealed record HighWearLevelingCountAlertParameters(int Threshold, int Limit, IReadOnlyList<string> Models) : IAlertParameters;
}

namespace Torritix.TechHub.Client.Analytics
{
    public sealed class StampedAnalysisDatatypeItem(ItemId itemId, DateTimeOffset timestamp, IMessage value) : StampedDatatypeItem(itemId, timestamp, value)
    {
        public IDatatypeItem ToAnalysisDatatypeItem() => this;
    }

    public sealed class StampedAlertDatatypeItem(ItemId itemId, DateTimeOffset timestamp, IMessage value) : StampedDatatypeItem(itemId, timestamp, value)
    {
        public IDatatypeItem ToAlertDatatypeItem() => this;
    }

    public sealed class AnalyticsClientSdk(string dataFolder) : BaseClientSdk<IClientRequestHandler>(dataFolder)
    {
        private static StampedAlertDatatypeItem Alert(ItemId itemId, DateTimeOffset timestamp, IMessage value) => new(itemId, timestamp, value);

        public IAsyncEnumerable<StampedDatatypeItem<T>> RunCustomAnalysisAsync<T>(ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, CancellationToken ct) where T : class, IMessage<T>, new()
            => Stored(typeof(T), itemId, startTime, endTime, (i, t, v) => new StampedDatatypeItem<T>(i, t, (T)v), ct);

        public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync(Type datatype, ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, CancellationToken ct)
            => Stored(datatype, itemId, startTime, endTime, (i, t, v) => new StampedAnalysisDatatypeItem(i, t, v), ct);

        public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveClientAlertDataAsync(Type datatype, ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, CancellationToken ct)
            => Stored(datatype, itemId, startTime, endTime, Alert, ct);

        public IAsyncEnumerable<StampedAlertDatatypeItem> RunDefaultAlertAsync(Type datatype, ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, CancellationToken ct)
            => Stored(datatype, itemId, startTime, endTime, Alert, ct);

        public IAsyncEnumerable<StampedAlertDatatypeItem> RunCustomAlertAsync(Type datatype, ItemId itemId, DateTimeOffset startTime, DateTimeOffset endTime, IAlertParameters parameters, CancellationToken ct)
            => Stored(datatype, itemId, startTime, endTime, Alert, ct);

        public Task<Subscription> SubscribeForDefaultAlertsAsync(Type datatype, ItemId itemId, Action<StampedAlertDatatypeItem> handler, CancellationToken ct)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Task.Run(() =>
            {
                foreach (var (i, t, v) in Load(datatype, itemId))
                {
                    if (cancellation.IsCancellationRequested)
                        return;
                    handler(Alert(i, t, v));
                }
            });
            return Task.FromResult(new Subscription(cancellation));
        }
    }
}
