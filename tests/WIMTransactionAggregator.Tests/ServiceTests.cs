/*
 * Drives CoreService through a recording broker and an asset file, then checks what a single
 * elapsed period sends. Aggregate writes the known assets, builds the service, raises the
 * transactions and fires the timer callback once. It returns every Send call in order. A separate
 * test builds the whole host and checks its hosted services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.WIM;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Config;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Tests
{
    // Station W1 and its lane W1_1_N are known; the period is a day, so yesterday's transactions are the last period's.
    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test. The same SystemUid goes into the asset file, the class mapping and
        /// each transaction, so lookups by system match.
        /// </summary>
        private static readonly Guid SystemUid = Guid.NewGuid(), StationUid = Guid.NewGuid(), LaneUid = Guid.NewGuid(), ClassUid = Guid.NewGuid();

        /// <summary>
        /// Send only records, Subscribe ignores its queues, and Raise delivers a message
        /// synchronously on the caller's thread.
        /// </summary>
        private class RecordingBroker : IMessageBroker
        {
            public event EventHandler<MessageReceivedEventArgs> MessageReceived;

            public List<(string[] Queues, object Message)> Sent { get; } = [];

            public void Subscribe(IEnumerable<string> queues)
            {
            }

            public bool Send(string[] queues, object message)
            {
                Sent.Add((queues, message));
                return true;
            }

            public void Raise(object message) => MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message));
        }

        /// <summary>
        /// Opens the protected ExecuteAsync and OnTimerElapsed, so a period closes without a real
        /// timer.
        /// </summary>
        private class TestCoreService(IServiceConfig config, IMessageBroker broker, IStatusMap statusMap)
            : CoreService(config, broker, statusMap, new NewtonsoftJsonSerializer())
        {
            public void Start() => ExecuteAsync(default);

            public void Elapse() => OnTimerElapsed(null);
        }

        [Fact]
        public void HostFromDependencyFactoryHoldsCoreServiceAndTheOtherServices()
        {
            using var host = DependencyFactory.CreateHost([]);

            var services = host.Services.GetServices<IHostedService>().Select(s => s.GetType());

            Assert.Equal(new[] { typeof(CoreService), typeof(DiagnosticService), typeof(EventCloseService), typeof(TransactionViolationService) }, services);
        }

        [Fact]
        public void KnownLaneGetsFlowAndAverageSpeedPerLaneAndPerMappedClass()
        {
            // The count takes all 5 transactions, but the average speed uses only the three with a
            // speed: (80 + 80.25 + 100) / 3 = 86.75. Class 3 has no mapping, so it gets no
            // measurement of its own.
            var (queues, message) = Assert.Single(Aggregate(
                Wim("W1", "1", null, 2),
                Wim("W1", "1", 80, 1),
                Wim("W1", "1", 80.25, 1),
                Wim("W1", "1", null, 1),
                Wim("W1", "1", 100, 3)));

            Assert.Equal(new[] { "measurements" }, queues);
            var measurements = ((MeasurementCollection)message).Measurements;
            Assert.Equal(3, measurements.Count);
            Assert.All(measurements, m => Assert.Equal((LaneUid, DateTime.Today), (m.AssociatedAsset, m.MeasurementTime)));
            Assert.Equal(new[] { 5, 86.75 }, measurements[0].Samples.Select(s => s.Value));
            // The lone class-2 transaction has no speed, so only its count of 1 is expected.
            Assert.Equal(1, measurements[1].Classifications[0].Samples.Single().Value);
            var classification = Assert.Single(measurements[2].Classifications);
            Assert.Equal(ClassUid, classification.UId);
            // Class 1 has three transactions but two speeds: (80 + 80.25) / 2 = 80.125, expected
            // rounded to 80.13.
            Assert.Equal(new[] { 3, 80.13 }, classification.Samples.Select(s => s.Value));
        }

        [Fact]
        public void UnknownStationAndUnknownLaneAreRequested()
        {
            // W2 is unknown and W1 has no lane 2, so no measurement is sent, only one AddAsset
            // request for both.
            var (queues, message) = Assert.Single(Aggregate(
                Wim("W2", "1", 80, 1),
                Wim("W1", "2", 80, 1)));

            Assert.Equal(new[] { "assets" }, queues);
            var request = (Request)message;
            Assert.Equal(RequestType.AddAsset, request.Type);
            var assets = ((AssetCollection)request.Data).Assets;
            // The lane id joins WIMID, LaneId and Direction with underscores, so W1, 2 and N give
            // W1_2_N. Nothing is expected for W2's lane.
            Assert.Equal(new[] { ("W2", AssetType.WIM), ("W1_2_N", AssetType.WIMLane) }, assets.Select(a => (a.ExternalId, a.Type)));
            Assert.Equal(StationUid, assets[1].AssociatedAssets["DetectionUnit"]);
        }

        [Fact]
        public void InvalidLaterAndOlderTransactionsAreNotCounted()
        {
            // Only the first transaction counts. The rest lack a WIMID, have a blank LaneId, or
            // fall in today's open period or two days back, and none brings an asset request.
            var (_, message) = Assert.Single(Aggregate(
                Wim("W1", "1", null, 1),
                Wim(null, "1", 80, 1),
                Wim("W1", " ", 80, 1),
                Wim("W1", "1", 80, 1, 0),
                Wim("W1", "1", 80, 1, 2)));

            Assert.Equal(1, ((MeasurementCollection)message).Measurements[0].Samples.Single().Value);
        }

        private static List<(string[] Queues, object Message)> Aggregate(params WimTransaction[] transactions)
        {
            File.WriteAllText("assets.json", new NewtonsoftJsonSerializer().Serialize(new List<Asset>
            {
                new Asset { Uid = StationUid, ExternalId = "W1", SystemUid = SystemUid, Type = AssetType.WIM },
                new Asset { Uid = LaneUid, ExternalId = "W1_1_N", SystemUid = SystemUid, Type = AssetType.WIMLane }
            }));
            var broker = new RecordingBroker();
            var service = new TestCoreService(new ServiceConfig
            {
                MeasPeriodSeconds = 86400,
                MeasurementQueues = ["measurements"],
                AssetQueues = ["assets"],
                ClassMappings = [new ClassMapping { SystemUid = SystemUid, Classes = [new VehicleClassMapping { VehicleClass = 1, ClassUid = ClassUid }, new VehicleClassMapping { VehicleClass = 2, ClassUid = ClassUid }] }]
            }, broker, new FileStatusMap());
            // FileStatusMap read the file when it was constructed, so deleting it here leaves the
            // loaded assets in place.
            File.Delete("assets.json");
            // Raise delivers synchronously, so Elapse runs after all transactions are in and
            // closes the period at once.
            service.Start();
            foreach (var transaction in transactions)
                broker.Raise(transaction);
            service.Elapse();
            return broker.Sent;
        }

        /// <summary>
        /// Noon, daysAgo days back: 1 gives yesterday noon, 0 today noon, 2 the day before
        /// yesterday.
        /// </summary>
        private static WimTransaction Wim(string wimId, string laneId, double? speed, int vehicleClass, int daysAgo = 1) =>
            new WimTransaction { WIMID = wimId, LaneId = laneId, Direction = "N", SystemUid = SystemUid, TransactionDateTime = DateTime.Today.AddHours(12 - 24 * daysAgo), Speed = speed, VehicleClass = vehicleClass };
    }
}
