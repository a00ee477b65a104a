/*
 * Collects WIM transactions from the message broker into a concurrent queue and, on a timer tied
 * to the measurement period, turns the last finished period's transactions into lane measurements.
 * Each tick drains the queue and keeps only the transactions in the closed window. It puts
 * transactions dated later back on the queue and drops older ones. Transactions are grouped by
 * detection unit, then by lane and direction, then by vehicle class. A unit or lane not yet in the
 * status map gets an add-asset request instead of measurements. Measurements and asset requests
 * are sent at the end of the tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.WIM;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Config;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using System.Collections.Concurrent;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator
{
    public class CoreService : HostedServiceBase
    {
        #region fields

        /// <summary>
        /// Holds the measurement period, queue names, detector type and class mappings read
        /// throughout each tick.
        /// </summary>
        private IServiceConfig config;
        private readonly IMessageBroker messageBroker;
        private readonly IStatusMap statusMap;
        private readonly IJsonSerializer jsonSerializer;
        /// <summary>
        /// The MessageReceived handler fills this queue and OnTimerElapsed drains it, so the two
        /// may touch it at the same time; the concurrent queue allows that without a lock.
        /// </summary>
        private ConcurrentQueue<WimTransaction> transactions = new ConcurrentQueue<WimTransaction>();
        #endregion

        #region constructors

        /// <summary>
        /// Only config is null-checked; the broker, status map and serializer are stored as given.
        /// </summary>
        public CoreService(IServiceConfig config, IMessageBroker messageBroker, IStatusMap statusMap, IJsonSerializer jsonSerializer)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.messageBroker = messageBroker;
            this.statusMap = statusMap;
            this.jsonSerializer = jsonSerializer;
        }

        #endregion



        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // With RunOnStart false, nothing is aggregated until the first scheduled tick.
            StartTimer(new TimerOptions()
            {
                DelayFromMidnight = true,
                Interval = config.MeasPeriodSeconds,
                Unit = TimeUnit.Second,
                Offset = 10,
                ReentranceBehavior = TimerCallbackReentranceBehavior.Skip,
                RunOnStart = false
            });
            // The handler is attached before Subscribe, so messages delivered as soon as the
            // subscription starts are not lost; any non-WimTransaction message is ignored.
            messageBroker.MessageReceived += (o, e) =>
            {
                if (!(e.Message is WimTransaction m))
                    return;
                transactions.Enqueue(m);
            };
            messageBroker.Subscribe(config.TransactionQueues);

            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(Object state)
        {
            // The window is [previousStartDate, lastFinishedPeriodEnd); for example, with a
            // 300-second period and a rounded time of 10:05:00, it covers 10:00:00 up to but not
            // including 10:05:00.
            var lastFinishedPeriodEnd = Clock.Now.RoundToPeriod(config.MeasPeriodSeconds);
            var previousStartDate = lastFinishedPeriodEnd.AddSeconds(-config.MeasPeriodSeconds);
            var queueMessages = new List<WimTransaction>();

            var newMessages = new List<WimTransaction>();
            // Transactions without a WIMID or LaneId are logged and dropped, and any dated before
            // the window start are discarded without a log entry.
            while (transactions.TryDequeue(out var w))
            {
                if (string.IsNullOrWhiteSpace(w.WIMID) || string.IsNullOrWhiteSpace(w.LaneId))
                {
                    Logger.Error($"Invalid transaction {jsonSerializer.Serialize(w)}");
                    continue;
                }
                if (w.TransactionDateTime >= previousStartDate && w.TransactionDateTime < lastFinishedPeriodEnd)
                    queueMessages.Add(w);
                else if (w.TransactionDateTime >= lastFinishedPeriodEnd)
                    newMessages.Add(w);
            }
            // Later transactions are re-queued only after the drain loop ends; enqueuing them
            // inside the loop would make TryDequeue return them again and the loop would never
            // finish.
            foreach (var m in newMessages)
                transactions.Enqueue(m);
            Logger.Info($"{queueMessages.Count} from {previousStartDate} to {lastFinishedPeriodEnd}");
            
            var measToSend = new List<Measurement>();
            var assetToAdd = new List<Asset>();
            // The second delegate given to ForEachSafe receives errors from a unit group's
            // processing and logs them.
            queueMessages
                    .GroupBy(t => new { t.WIMID, t.SystemUid })
                       .ForEachSafe(duGroup =>
                       {
                           // When the unit is unknown, only an add request is queued and the group
                           // returns, so that unit's transactions for this window produce no
                           // measurements and are not kept for later.
                           var du = statusMap.Asset.Get(new AssetExternalKey(duGroup.Key.WIMID, duGroup.Key.SystemUid, AssetType.WIM));
                           if (du == null)
                           {
                               assetToAdd.Add(new Asset()
                               {
                                   Uid = UidGenerator.New,
                                   Description = duGroup.Key.WIMID,
                                   ExternalId = duGroup.Key.WIMID,
                                   SystemUid = duGroup.Key.SystemUid,
                                   Type = AssetType.WIM,
                                   DeviceTypeId = config.DetectorTypeId,
                                   LastUpdate = Clock.Now,
                                   Code = duGroup.Key.WIMID,
                                   Category = AssetCategoryType.Software,
                                   Parameters = new List<AssetParameter>
                                   {
                                       new AssetParameter("Visible",true)
                                   }
                               });
                               return;
                           }
                           duGroup
                               .GroupBy(t => new { t.LaneId, t.Direction })
                               .ForEachSafe(dcGroup =>
                               {
                                   // The lookup key joins WIMID, LaneId and Direction with
                                   // underscores, matching the ExternalId given to a newly created
                                   // lane, so the lane is found once it has been added.
                                   var lane = statusMap.Asset.Get(new AssetExternalKey($"{duGroup.Key.WIMID}_{dcGroup.Key.LaneId}_{dcGroup.Key.Direction}", duGroup.Key.SystemUid, AssetType.WIMLane));
                                   if (lane == null)
                                   {
                                       var newLane = new Asset()
                                       {
                                           Uid = UidGenerator.New,
                                           Description = $"{duGroup.Key.WIMID}_{dcGroup.Key.LaneId}_{dcGroup.Key.Direction}",
                                           ExternalId = $"{duGroup.Key.WIMID}_{dcGroup.Key.LaneId}_{dcGroup.Key.Direction}",
                                           SystemUid = duGroup.Key.SystemUid,
                                           Type = AssetType.WIMLane,
                                           DeviceTypeId = config.DetectorTypeId,
                                           LastUpdate = Clock.Now,
                                           Code = $"{duGroup.Key.WIMID}_{dcGroup.Key.LaneId}_{dcGroup.Key.Direction}",
                                           Category = AssetCategoryType.Software,
                                           Parameters = new List<AssetParameter>
                                           {
                                               new AssetParameter("Visible",true)
                                           }
                                       };
                                       // Links the new lane to its parent detection unit through
                                       // the unit's Uid.
                                       newLane.AddAssociatedAsset("DetectionUnit", du.Uid);
                                       assetToAdd.Add(newLane);
                                       return;
                                   }

                                   // Flow is the number of transactions for this lane and
                                   // direction in the window, for example 3 transactions give a
                                   // value of 3.
                                   var flow = new Sample()
                                   {
                                       SampleTime = lastFinishedPeriodEnd,
                                       Value = dcGroup.Count(),
                                       Period = config.MeasPeriodSeconds,
                                       Type = new SampleTypeInfo(SampleType.Flow, SampleUnitType.Unknown),
                                       Accuracy = 100
                                   };

                                   // Only transactions that have a speed are averaged, for example
                                   // 80, none and 91 give 85.5, rounded to two decimals with
                                   // midpoints away from zero; with no speeds the sample is null.
                                   var speed = !dcGroup.Any(m => m.Speed.HasValue) ? null : new Sample()
                                   {
                                       SampleTime = lastFinishedPeriodEnd,
                                       Value = Math.Round(dcGroup.Where(m => m.Speed.HasValue).Average(m => m.Speed.Value), 2, MidpointRounding.AwayFromZero),
                                       Period = config.MeasPeriodSeconds,
                                       Type = new SampleTypeInfo(SampleType.AverageSpeed, SampleUnitType.KiloMetersperHour),
                                       Accuracy = 100
                                   };


                                   // Null samples are filtered out, so a lane with no speed data
                                   // sends a measurement with flow alone.
                                   measToSend.Add(new Measurement()
                                   {
                                       AssociatedAsset = lane.Uid,
                                       MeasurementTime = lastFinishedPeriodEnd,
                                       Type = MeasurementType.MicroScopic,
                                       Samples = new List<Sample>
                                       {
                                           flow,
                                           speed
                                       }.Where(s => s != null).ToList()
                                   });

                                   dcGroup
                                       .GroupBy(t => new { t.VehicleClass, t.VehicleSubClass })
                                       .ForEachItem(dcClassGroup =>
                                   {
                                       // Takes the first mapping for the unit's SystemUid, then
                                       // the first class matching both class and subclass; a miss
                                       // at either step yields null.
                                       var classId = config
                                           .ClassMappings
                                           .FirstOrDefault(cm => cm.SystemUid.Equals(duGroup.Key.SystemUid))?
                                           .Classes?
                                           .FirstOrDefault(cm => cm.VehicleClass == dcClassGroup.Key.VehicleClass && cm.VehicleSubClass == dcClassGroup.Key.VehicleSubClass)?
                                           .ClassUid;
                                       // An unmapped class is logged and skipped; the lane-level
                                       // measurement above has already been added.
                                       if (classId == null)
                                       {
                                           Logger.Error($"Class not mapped VehicleClass {dcClassGroup.Key.VehicleClass} VehicleSubClass {dcClassGroup.Key.VehicleSubClass} SystemUid {duGroup.Key.SystemUid}");
                                           return;
                                       }

                                       // The per-class flow counts only this class's transactions,
                                       // so the class flows of a lane add up to at most the lane
                                       // flow.
                                       var flowClass = new Sample()
                                       {
                                           SampleTime = lastFinishedPeriodEnd,
                                           Value = dcClassGroup.Count(),
                                           Period = config.MeasPeriodSeconds,
                                           Type = new SampleTypeInfo(SampleType.Flow, SampleUnitType.Unknown),
                                           Accuracy = 100
                                       };

                                       var speedClass = !dcClassGroup.Any(m => m.Speed.HasValue) ? null : new Sample()
                                       {
                                           SampleTime = lastFinishedPeriodEnd,
                                           Value = Math.Round(dcClassGroup.Where(m => m.Speed.HasValue).Average(m => m.Speed.Value), 2, MidpointRounding.AwayFromZero),
                                           Period = config.MeasPeriodSeconds,
                                           Type = new SampleTypeInfo(SampleType.AverageSpeed, SampleUnitType.KiloMetersperHour),
                                           Accuracy = 100
                                       };


                                       // Each class gets its own measurement, with samples under
                                       // Classifications instead of Samples.
                                       measToSend.Add(new Measurement()
                                       {
                                           AssociatedAsset = lane.Uid,
                                           MeasurementTime = lastFinishedPeriodEnd,
                                           Type = MeasurementType.MicroScopic,
                                           Classifications = new List<MeasurementClassificationData>
                                        {
                                            new MeasurementClassificationData() {UId = classId,Samples=new List<Sample>() { flowClass,speedClass}.Where(s => s != null).ToList() }
                                        }
                                       });

                                   });
                               }, e =>
                               {
                                   Logger.Error(e);
                               });
                       }, e =>
                       {
                           Logger.Error(e);
                       });

            // Nothing is sent for an empty list; the success log is written only when Send reports
            // true.
            if (measToSend.Any())
            {
                if (messageBroker.Send(config.MeasurementQueues.ToArray(),
                    new MeasurementCollection(measToSend)))
                    Logger.Info($"Sended {measToSend.Count} meas");
            }
            if (assetToAdd.Any())
            {
                // New units and lanes go out together as a single AddAsset request.
                if (messageBroker.Send(config.AssetQueues.ToArray(),
                    new Request(RequestType.AddAsset, new AssetCollection(assetToAdd))))
                    Logger.Info($"Sended add assets req: \n {jsonSerializer.Serialize(assetToAdd)}");
            }

        }
    }
}
