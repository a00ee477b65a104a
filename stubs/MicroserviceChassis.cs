// Stand-in for Braroro.Elvovia.TC.Libs.MicroserviceChassis: the defaults register the serializer, broker and
// status map of stubs/; DiagnosticService only starts.
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class MicroserviceDefaults
    {
        public static void UseMicroserviceDefaults(this DependencyFactoryBase factory)
        {
            factory.Services.AddSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
            factory.Services.AddSingleton<IMessageBroker, ConsoleMessageBroker>();
            factory.Services.AddSingleton<IStatusMap, FileStatusMap>();
            // Standard output is the broker's: the host logs to standard error.
            factory.Services.Configure<ConsoleLoggerOptions>(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        }
    }

    public class DiagnosticService : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
