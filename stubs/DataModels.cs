// Stand-in for Braroro.Elvovia.TC.Libs.DataModels (and .WIM): only the types, members and enum values that
// this service uses.
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        WIM,
        WIMLane
    }

    public enum AssetCategoryType
    {
        Software
    }

    public enum SampleType
    {
        Flow,
        AverageSpeed
    }

    public enum SampleUnitType
    {
        Unknown,
        KiloMetersperHour
    }

    public enum MeasurementType
    {
        MicroScopic
    }

    public enum RequestType
    {
        AddAsset
    }

    public record AssetExternalKey(string ExternalId, Guid SystemUid, AssetType Type);

    public record AssetParameter(string Name, object Value);

    public record AssetCollection(List<Asset> Assets);

    public record SampleTypeInfo(SampleType Type, SampleUnitType Unit);

    public record MeasurementCollection(List<Measurement> Measurements);

    public record Request(RequestType Type, object Data);

    public class Asset
    {
        public Guid Uid { get; set; }
        public string Description { get; set; }
        public string ExternalId { get; set; }
        public Guid SystemUid { get; set; }
        public AssetType Type { get; set; }
        public int DeviceTypeId { get; set; }
        public DateTime LastUpdate { get; set; }
        public string Code { get; set; }
        public AssetCategoryType Category { get; set; }
        public List<AssetParameter> Parameters { get; set; }
        public Dictionary<string, Guid> AssociatedAssets { get; set; } = new Dictionary<string, Guid>();

        public void AddAssociatedAsset(string role, Guid uid) => AssociatedAssets[role] = uid;
    }

    public class Sample
    {
        public DateTime SampleTime { get; set; }
        public double Value { get; set; }
        public int Period { get; set; }
        public SampleTypeInfo Type { get; set; }
        public int Accuracy { get; set; }
    }

    public class MeasurementClassificationData
    {
        public Guid? UId { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class Measurement
    {
        public Guid AssociatedAsset { get; set; }
        public DateTime MeasurementTime { get; set; }
        public MeasurementType Type { get; set; }
        public List<Sample> Samples { get; set; }
        public List<MeasurementClassificationData> Classifications { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.WIM
{
    public class WimTransaction
    {
        public string WIMID { get; set; }
        public string LaneId { get; set; }
        public string Direction { get; set; }
        public Guid SystemUid { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public double? Speed { get; set; }
        public int VehicleClass { get; set; }
        public int VehicleSubClass { get; set; }
    }
}
