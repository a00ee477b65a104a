/*
 * Read-only settings: a period in seconds, a detector type id, three lists of queue names and
 * per-system vehicle class mappings.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Config
{
    public interface IServiceConfig
    {
        int MeasPeriodSeconds { get; }
        int DetectorTypeId { get; }
        List<string> TransactionQueues { get; }
        List<string> MeasurementQueues { get; }
        List<string> AssetQueues { get; }
        List<ClassMapping> ClassMappings { get; }
    }
}
