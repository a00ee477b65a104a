// Plain stand-in for Braroro.Elvovia.TC.Omnia.EventsSynchronization: nothing in this service calls its
// members, so its services only start.
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Omnia.EventsSynchronization
{
    public static class EventsSynchronizationRegistration
    {
        public static DependencyFactoryBase UseOmniaEventsSynchronization(this DependencyFactoryBase factory) => factory;
    }

    public class EventCloseService : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }

    public class TransactionViolationService : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
