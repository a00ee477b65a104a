using System.Linq;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Omnia.EventsSynchronization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator.Tests
{
    public class DependencyFactoryTests
    {
        [Fact]
        public void HostHoldsCoreServiceAndTheOtherServices()
        {
            using var host = DependencyFactory.CreateHost(new string[0]);

            var services = host.Services.GetServices<IHostedService>().Select(s => s.GetType());

            Assert.Equal(new[] { typeof(CoreService), typeof(DiagnosticService), typeof(EventCloseService), typeof(TransactionViolationService) }, services);
        }
    }
}
