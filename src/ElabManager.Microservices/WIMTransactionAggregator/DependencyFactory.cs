/*
 * Registers the service's dependencies at startup: chassis defaults, the IServiceConfig binding to
 * ServiceConfig, four hosted services including CoreService, then events synchronization and KML
 * spatial reference support.
 */
using Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Config;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.Libs.DependencyInjection;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator
{
    public sealed class DependencyFactory : DependencyFactoryBase<DependencyFactory>
    {
        protected override void OnInitialize()
        {
            this.UseMicroserviceDefaults();
            // CoreService throws when given a null config, so it depends on this binding.
            this.RegisterConfig<IServiceConfig, ServiceConfig>();
            this.RegisterService<CoreService>();
            this.RegisterService<DiagnosticService>();
            this.RegisterService<EventCloseService>();
            this.RegisterService<TransactionViolationService>();
            this.UseOmniaEventsSynchronization().UseSpatialReferenceSharpKml();
        }
    }
}
