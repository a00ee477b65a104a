/*
 * Mutable implementation of IServiceConfig, plus the types a ClassMapping is built from. Each
 * VehicleClassMapping pairs a class and subclass with a classification Uid. Several pairs may
 * share one Uid, as classes 1 and 2 do in the tests.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Config
{
    public class ServiceConfig : IServiceConfig
    {
        public int MeasPeriodSeconds { get; set; }
        public int DetectorTypeId { get; set; }
        public List<string> TransactionQueues { get; set; }
        public List<string> MeasurementQueues { get; set; }
        public List<string> AssetQueues { get; set; }
        public List<ClassMapping> ClassMappings { get; set; }
    }

    // The vehicle classes of one system, mapped to the classification Uids of the measurements.
    public class ClassMapping
    {
        public Guid SystemUid { get; set; }
        public List<VehicleClassMapping> Classes { get; set; }
    }

    public class VehicleClassMapping
    {
        public int VehicleClass { get; set; }
        public int VehicleSubClass { get; set; }
        public Guid ClassUid { get; set; }
    }
}
