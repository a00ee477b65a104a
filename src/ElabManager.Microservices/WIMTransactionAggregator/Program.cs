/*
 * Entry point: builds the host through DependencyFactory and runs it until shutdown.
 */
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Omnia.WIMTransactionAggregator
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            DependencyFactory.CreateHost(args).Run();
        }
    }
}
