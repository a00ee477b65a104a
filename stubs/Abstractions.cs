// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions (Extensions, Util, Logging, ServiceHosting, Config): only
// the members that this service calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Extensions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Extensions
{
    public static class Extensions
    {
        // The start of the period, counted from midnight, that holds the time.
        public static DateTime RoundToPeriod(this DateTime time, int seconds)
        {
            var periodTicks = TimeSpan.FromSeconds(seconds).Ticks;
            return time.Date.AddTicks(time.TimeOfDay.Ticks / periodTicks * periodTicks);
        }

        public static void ForEachItem<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static void ForEachSafe<T>(this IEnumerable<T> items, Action<T> action, Action<Exception> onError)
        {
            foreach (var item in items)
            {
                try
                {
                    action(item);
                }
                catch (Exception e)
                {
                    onError(e);
                }
            }
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }

    public static class UidGenerator
    {
        public static Guid New => Guid.NewGuid();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public class Logger
    {
        public void Info(string message) => Console.Error.WriteLine($"INFO {message}");

        public void Error(string message) => Console.Error.WriteLine($"ERROR {message}");

        public void Error(Exception exception) => Console.Error.WriteLine($"ERROR {exception}");
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public enum TimeUnit
    {
        Second
    }

    public enum TimerCallbackReentranceBehavior
    {
        Skip
    }

    public class TimerOptions
    {
        public bool DelayFromMidnight { get; set; }
        public int Interval { get; set; }
        public TimeUnit Unit { get; set; }
        public int Offset { get; set; }
        public TimerCallbackReentranceBehavior ReentranceBehavior { get; set; }
        public bool RunOnStart { get; set; }
    }

    public abstract class HostedServiceBase : BackgroundService
    {
        #region fields

        private Timer timer;
        private int running;

        #endregion

        protected Logger Logger { get; } = new Logger();

        protected void StartTimer(TimerOptions options)
        {
            var now = Clock.Now;
            var first = options.DelayFromMidnight
                ? now.AddSeconds(-options.Offset).RoundToPeriod(options.Interval).AddSeconds(options.Interval + options.Offset)
                : now.AddSeconds(options.Interval);
            if (options.RunOnStart)
                ThreadPool.QueueUserWorkItem(Tick);
            timer = new Timer(Tick, null, first - now, TimeSpan.FromSeconds(options.Interval));
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
                return;
            try
            {
                OnTimerElapsed(state);
            }
            finally
            {
                Volatile.Write(ref running, 0);
            }
        }
    }

    public static class ServiceRegistration
    {
        public static void RegisterService<T>(this DependencyFactoryBase factory) where T : class, IHostedService
        {
            factory.Services.AddHostedService<T>();
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public static class ConfigRegistration
    {
        // Reads TConfig from config.json beside the program.
        public static void RegisterConfig<TInterface, TConfig>(this DependencyFactoryBase factory) where TInterface : class where TConfig : class, TInterface
        {
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json"));
            factory.Services.AddSingleton<TInterface>(JsonConvert.DeserializeObject<TConfig>(json));
        }
    }
}
