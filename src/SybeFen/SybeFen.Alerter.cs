/*
 * Turns periodic alerts from the analytics SDK into exported XML files, both live and for a
 * requested time range. InitAlert starts a dedicated parse thread and a background task that tries
 * to subscribe PeriodicDataAlertHandler for each periodic-rule alert type. The handler queues each
 * alert, and the parse thread drains the queue, wraps each parsed alert in the XML header and
 * exports it. StopAlertThread releases the subscription task so it cancels its subscriptions, then
 * cancels the token and wakes the parse thread. The parts share _alertDataQueue, three
 * AutoResetEvents and _alertCts, and InitAlert must finish before StopAlertThread, because one
 * event signals both completions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.DataVault.Analysis;
using Torritix.DataVault.DataProfile;
using Torritix.DataVault.Utilities.Extensions;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Microsoft.VisualStudio.Threading;
using LoggingExtensions;
#nullable enable

namespace Torritix.DataVault.SybeFen
{
    public partial class SybeFenAnalyzer : BaseShim
    {
        /// <summary>
        /// Token for the live subscriptions and the loop condition of the parse thread;
        /// StopAlertThread cancels it.
        /// </summary>
        private CancellationTokenSource _alertCts = new ();
        /// <summary>
        /// Wakes the parse thread when an alert is queued or when stopping. Because it is
        /// auto-reset, several Sets before one wait collapse into a single wake, so the parse
        /// thread drains the whole queue on each wake.
        /// </summary>
        private readonly AutoResetEvent _alertSignal = new (false);
        /// <summary>
        /// Set twice by the subscription task: after all subscribe attempts, which releases
        /// InitAlert, and after all unsubscribes, which releases StopAlertThread.
        /// </summary>
        private readonly AutoResetEvent _initOrStopCompletedSignal = new (false);
        /// <summary>
        /// Holds the subscription task after subscribing; once StopAlertThread sets it, the task
        /// cancels each subscription.
        /// </summary>
        private readonly AutoResetEvent _mainLoopSignal = new (false);
        /// <summary>
        /// Hand-off between the SDK callback and the parse thread; every access locks on the queue
        /// object itself.
        /// </summary>
        private readonly Queue<StampedAlertDatatypeItem> _alertDataQueue = new ();

        private string _serviceTag = "NonVendor"; // So we will export files with this prefix without PC ServiceTag

        /// <summary>
        /// Identity passed to InitializeAsync when RegistrationAppId registers the client.
        /// </summary>
        private readonly ClientAppId _clientAppId = new ClientAppId(@"00000000-0000-0000-0000-000000000000");
        /// <summary>
        /// True from a completed InitAlert until the next StopAlertThread, so a repeated InitAlert
        /// returns true without starting another thread.
        /// </summary>
        private bool IsSubscribed = false;
        /// <summary>
        /// Upper bound for each blocking SDK retrieval; when it expires, that call's token is
        /// cancelled.
        /// </summary>
        private readonly TimeSpan TaskTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Returns false without subscribing when the SDK is missing or registration cannot be
        /// re-established. Otherwise it blocks until every periodic alert type has been tried and
        /// returns true, even if some subscriptions failed.
        /// </summary>
        public bool InitAlert(string serviceTag)
        {
            if (IsSubscribed)
            {
                return true;
            }
            _serviceTag = serviceTag;
            // The tag is stored before the SDK checks, so it changes even when this call returns
            // false.
            ExportAlert.SetServiceTag(serviceTag);

            lock (_clientSdkSync)
            {

                if (_clientSdk == null)
                {
                    _log.Warning_("InitAlert: ClientSdk is null");
                    return false;
                }

                // The status query blocks while the lock is held. An unavailable status forces
                // re-registration, and the result of that decides the IsInitialized check below.
                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{nameof(InitAlert)}(): DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_("InitAlert: ClientSdk isn't initialized");
                    return false;
                }

                _alertCts = new CancellationTokenSource(); // a stopped subscription's token stays cancelled
                // Alerts queued before this thread reaches its first wait stay in _alertDataQueue
                // until it drains them.
                var task = new Thread(ParseAlertThread);
                task.Start();
                // Subscription runs on the thread pool. Nothing awaits this task, so exceptions
                // that escape it are only logged.
                Task.Run(async () =>
                {
                    try
                    {
                        await SubscribeAlertThreadAsync();
                    }
                    catch (Exception ex)
                    {
                        _log.Warning_("SubscribeAlertThreadAsync: unexpected exception: " + ex.Message);
                    }
                });
                // Released once SubscribeAlertThreadAsync has tried every subscription.
                _initOrStopCompletedSignal.WaitOne();
                IsSubscribed = true;

                return true;
            }
        }

        /// <summary>
        /// Returns true in every case and does nothing when not subscribed. The order matters:
        /// releasing _mainLoopSignal starts unsubscribing, cancelling the token makes the loop
        /// condition of the parse thread false, and setting _alertSignal wakes that thread so it
        /// drains the queue and exits.
        /// </summary>
        public bool StopAlertThread()
        {
            lock (_clientSdkSync)
            {
                if (_clientSdk == null)
                {
                    return true;
                }
                if (!IsSubscribed)
                {
                    return true;
                }

                _mainLoopSignal.Set();

                _alertCts.Cancel();
                _alertSignal.Set();

                // Returns only after SubscribeAlertThreadAsync has tried to cancel every
                // subscription it holds.
                _initOrStopCompletedSignal.WaitOne(); // wait for completion
                IsSubscribed = false;

                return true;
            }
        }

        /// <summary>
        /// Callback for every subscribed type. It only queues and signals; parsing and file writing
        /// happen on the parse thread.
        /// </summary>
        private void PeriodicDataAlertHandler(StampedAlertDatatypeItem alertData)
        {
            lock (_alertDataQueue)
            {
                _alertDataQueue.Enqueue(alertData);
                _alertSignal.Set();
            }
        }

        /// <summary>
        /// Each type gets one subscribe attempt with a 30-second timeout. A failed or timed-out
        /// attempt is logged and skipped, so subscribePool can hold fewer entries than there are
        /// types.
        /// </summary>
        private async Task SubscribeAlertThreadAsync()
        {
            List<Torritix.TechHub.Sdk.BaseClientSdk.Subscription> subscribePool = new List<Torritix.TechHub.Sdk.BaseClientSdk.Subscription>();
            var periodicDataTypeAlertList = AlertDataConfig.AllAlertDataTypes.Where(x =>
                x.rule == AlertDataConfig.CheckRule.PeriodicDataType);
            foreach (var parserInfo in periodicDataTypeAlertList)
            {
                try
                {
                    var subscribe = await _clientSdk!.SubscribeForDefaultAlertsAsync(parserInfo.type,
                        ItemId.All,
                        PeriodicDataAlertHandler,
                        _alertCts.Token).WithTimeout(TimeSpan.FromSeconds(30));
                    subscribePool.Add(subscribe);
                }
                catch (Exception ex)
                {
                    _log.Error_("SubscribeAlertThreadAsync error: " + ex.Message);
                }
            }
            _initOrStopCompletedSignal.Set(); // indicates that signing alerts has done if set

            // wait for completion
            _mainLoopSignal.WaitOne();
            // Reached after StopAlertThread releases _mainLoopSignal. A failed cancel is logged
            // and the remaining subscriptions are still cancelled.
            foreach (var item in subscribePool!)
            {
                if (!await item?.CancelAsync()!)
                {
                    _log.Error_("Failed to unsubscribe, exiting anyway...");
                }
            }

            _initOrStopCompletedSignal.Set(); // indicates that unsigning alerts has done if set
        }

        /// <summary>
        /// Runs until _alertCts is cancelled. Each item is dequeued under the lock, but parsing and
        /// export happen outside it, so the callback can keep queuing meanwhile.
        /// </summary>
        private void ParseAlertThread()
        {
            while (_alertCts.Token.IsCancellationRequested is false)
            {
                _alertSignal.WaitOne();
                while (true)
                {
                    StampedAlertDatatypeItem? alertData = null;
                    lock (_alertDataQueue)
                    {
                        if (!_alertDataQueue.TryDequeue(out alertData))
                        {
                            break;
                        }
                    }
                    // An alert that parses to nothing, or whose parser throws, gives an empty
                    // string and produces no file.
                    var exportAlert = GetPeriodicDataAlertContent(alertData!);
                    if (string.IsNullOrEmpty(exportAlert) is false)
                    {
                        ExportAlert.ToFile(exportAlert);
                        _log.Info_("ParseAlertThread: exported 1 " + alertData?.Value.GetType().Name + " alert file");
                    }
                }
            }
        }

        /// <summary>
        /// Exports one file for each alert of the given type between fromTime and toTime, blocking
        /// the caller up to TaskTimeout. For example, fromTime 10:00 with toTime 09:00 logs an
        /// error and returns without contacting the SDK.
        /// </summary>
        public void CheckAndExportPeriodicDataAlert(Type ProtobufType, DateTimeOffset fromTime,
                                                    DateTimeOffset toTime)
        {
            var logPrefix = $"CheckAndExportPeriodicDataAlert({ProtobufType.Name})";
            var logFromTimeToTimeLocal = $"{fromTime.ToLocalTime()} - {toTime.ToLocalTime()}";

            if (fromTime > toTime)
            {
                _log.Error_($"{logPrefix}: returns an empty result: " +
                    $"the start [{fromTime.ToLocalTime()}] > end [{toTime.ToLocalTime()}].");
                return;
            }

            lock (_clientSdkSync)
            {
                if (_clientSdk is null)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk is null");
                    return;
                }

                var dtpStatus = _clientSdk.GetDtpStatusAsync().Result;
                if (dtpStatus != DtpStatus.Available)
                {
                    _log.Warning_($"{logPrefix}: DTP is unavailable " +
                        $"due to the status is {dtpStatus}.");
                    IsInitialized = false;
                    RegistrationAppId(); // Reinit to make sure ClientSdk was initialized
                }

                if (!IsInitialized)
                {
                    _log.Warning_($"{logPrefix}: ClientSdk isn't initialized");
                    return;
                }
                try
                {
                    using var cancellationTokenSource = new CancellationTokenSource();
                    var result = Task.Run(async () =>
                    {
                        string sdkCallLog = string.Empty;
                        IAsyncEnumerable<StampedAlertDatatypeItem> results;
                        // Skip "WER/BSOD": always not available
                        if (ProtobufType.Name is "WERBsodAlert")
                        {
                            // For WERBsodAlert the stored alert history is read instead of running
                            // the default alert, and the log names the SDK call actually used.
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.RetrieveClientAlertDataAsync)}" +
                                $"({ProtobufType.Name}, {logFromTimeToTimeLocal})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            results = _clientSdk!.RetrieveClientAlertDataAsync(ProtobufType, ItemId.All,
                                                                            fromTime, toTime,
                                                                            cancellationTokenSource.Token);
                        }
                        else
                        {
                            sdkCallLog = $"ClientSdk.{nameof(_clientSdk.RunDefaultAlertAsync)}" +
                                $"({ProtobufType.Name}, {logFromTimeToTimeLocal})";
                            _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: ...");
                            results = _clientSdk!.RunDefaultAlertAsync(ProtobufType, ItemId.All,
                                                                          fromTime, toTime,
                                                                          cancellationTokenSource.Token);
                        }

                        // itemCount counts every item received; fileCount counts only the items
                        // that produced content.
                        uint itemCount = 0, fileCount = 0;
                        await foreach (var alertData in results)
                        {
                            itemCount++;
                            var exportAlert = GetPeriodicDataAlertContent(alertData);

                            if (string.IsNullOrEmpty(exportAlert) is false)
                            {
                                ExportAlert.ToFile(exportAlert);
                                fileCount++;
                            }
                        }
                        _log.Warning_($"{logPrefix}: [DTPSHIM] {sdkCallLog}: got {itemCount} item(s)");
                        _log.Info_($"{logPrefix}: exported {fileCount} alert file(s)");
                    }).Wait(TaskTimeout);

                    // False means the task was still running after TaskTimeout. Its token is
                    // cancelled and the task is not waited for again.
                    if (!result)
                    {
                        // Timeouted
                        _log.Error_().Warning_($"{logPrefix}: Canceling ClientSdk Retrieve/RunAlert task since not finish on time");
                        cancellationTokenSource.Cancel();
                    }
                }
                catch (Exception ex)
                {
                    // Wait rethrows a faulted task's error as an AggregateException, which is
                    // logged here.
                    _log.Error_().Debug_($"{logPrefix}: ClientSdk Retrieve/RunAlert failed!\n{ex.Message}");
                }
            }
        }
        /// <summary>
        /// Parses with an empty request struct and wraps a non-empty result in the log head, the
        /// XML head, the service tag and the closing root tag, so each result is a complete
        /// document. Empty parses and parser exceptions both give an empty string.
        /// </summary>
        private string GetPeriodicDataAlertContent(StampedAlertDatatypeItem alertData)
        {
            try
            {
                var alert = AlertParser.ParseCommonPeriodicDataAlert(alertData, new TELNEVELRequestStruct());
                if (!string.IsNullOrEmpty(alert))
                {
                    alert = ExportAlert.sXmlLogHead + "\n" + ExportAlert.sXmlHead + _serviceTag + "</ServiceTag>\n" + alert + "</GandalfAlerts>";
                    return alert;
                }
            }
            catch (Exception)
            {
                _log.Warning_("GetPeriodicDataAlertContent: parse [" + alertData?.Value.GetType().Name + "] occurring exception");
            }
            return string.Empty;
        }

        /// <summary>
        /// Lets callers write to this class's log at error level.
        /// </summary>
        public void LogError(string msg)
        {
            _log.Error_(msg);
        }
    }
}
