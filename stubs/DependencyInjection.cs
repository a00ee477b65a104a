// Stand-in for Braroro.Elvovia.Libs.DependencyInjection: a factory whose registrations go to
// Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public abstract class DependencyFactoryBase
    {
        public IServiceCollection Services { get; internal set; }
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase where T : DependencyFactoryBase<T>, new()
    {
        protected abstract void OnInitialize();

        public static IHost CreateHost(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            DependencyFactoryBase<T> factory = new T();
            factory.Services = builder.Services;
            factory.OnInitialize();
            return builder.Build();
        }
    }
}
