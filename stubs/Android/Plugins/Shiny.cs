// Stand-in for Shiny 2.x as the app and head use it: the startup that registers background jobs
// (ShinyStartup, RegisterJob), the Android hooks (AndroidExtensions.ShinyOn*), and the jobs themselves,
// which the phone runs as the OS would in the background when the device asks (StandInPhone.RunJobs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Shiny.Jobs;

namespace Shiny
{
    // The OS the app runs on, handed to the startup.
    public interface IPlatform { }

    public interface IShinyStartup
    {
        void ConfigureServices(IServiceCollection services, IPlatform platform);
    }

    public abstract class ShinyStartup : IShinyStartup
    {
        public abstract void ConfigureServices(IServiceCollection services, IPlatform platform);
    }

    public static class ShinyJobsServiceCollectionExtensions
    {
        // Registers a job with the OS's job scheduler when the app starts.
        public static void RegisterJob(this IServiceCollection services, JobInfo jobInfo)
        {
            if (jobInfo == null) throw new ArgumentNullException(nameof(jobInfo));
            services.AddSingleton(jobInfo);
        }
    }

    public static class AndroidExtensions
    {
        // Starts Shiny with the app: runs the startup's ConfigureServices and schedules the jobs it registers.
        public static void ShinyOnCreate(this global::Android.App.Application application, IShinyStartup startup)
        {
            if (application == null) throw new ArgumentNullException(nameof(application));
            if (startup == null) throw new ArgumentNullException(nameof(startup));
            ShinyHost.Start(application, startup);
        }

        // The activity events Shiny's modules listen to: none of the modules the app uses waits for one, so they are dropped.
        public static void ShinyOnRequestPermissionsResult(this global::Android.App.Activity activity, int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults) { }

        public static void ShinyOnActivityResult(this global::Android.App.Activity activity, int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent data) { }

        public static void ShinyOnNewIntent(this global::Android.App.Activity activity, global::Android.Content.Intent intent) { }
    }

    internal sealed class AndroidPlatform : IPlatform
    {
        public AndroidPlatform(global::Android.App.Application application) { Application = application; }

        public global::Android.App.Application Application { get; }
    }

    // Shiny's host in the app's process: the services the startup configured and the scheduled jobs.
    internal static class ShinyHost
    {
        static readonly object gate = new object();
        static readonly List<JobInfo> jobs = new List<JobInfo>();
        static IServiceProvider services;

        internal static IReadOnlyList<JobInfo> Jobs { get { lock (gate) return jobs.ToList(); } }

        internal static void Start(global::Android.App.Application application, IShinyStartup startup)
        {
            var collection = new ServiceCollection();
            var platform = new AndroidPlatform(application);
            collection.AddSingleton<IPlatform>(platform);
            startup.ConfigureServices(collection, platform);
            var registered = collection.Where(d => d.ServiceType == typeof(JobInfo)).Select(d => (JobInfo)d.ImplementationInstance).ToList();
            lock (gate)
            {
                services = collection.BuildServiceProvider();
                jobs.Clear();
                // One job per identifier: a later registration replaces an earlier one.
                foreach (var job in registered)
                {
                    jobs.RemoveAll(j => j.Identifier == job.Identifier);
                    jobs.Add(job);
                }
            }
        }

        static bool InternetMet(InternetAccess required)
            => required == InternetAccess.None || global::Android.App.StandInPhone.Network;

        internal static async Task<IReadOnlyList<JobInfo>> RunJobs(CancellationToken cancelToken)
        {
            var ran = new List<JobInfo>();
            IServiceProvider provider;
            List<JobInfo> due;
            lock (gate)
            {
                provider = services;
                due = jobs.Where(j => InternetMet(j.RequiredInternetAccess)).ToList();
            }
            foreach (var jobInfo in due)
            {
                cancelToken.ThrowIfCancellationRequested();
                var job = (IJob)ActivatorUtilities.CreateInstance(provider, jobInfo.Type);
                try
                {
                    await Task.Run(() => job.Run(jobInfo, cancelToken), cancelToken).ConfigureAwait(false);
                    if (!jobInfo.Repeat) lock (gate) jobs.Remove(jobInfo);
                }
                catch (Exception e) when (!(e is OperationCanceledException && cancelToken.IsCancellationRequested))
                {
                    global::Android.App.StandInPhone.Report("Background job " + jobInfo.Identifier + " failed", e.GetType().FullName + ": " + e.Message);
                }
                finally
                {
                    (job as IDisposable)?.Dispose();
                }
                ran.Add(jobInfo);
            }
            return ran;
        }

        internal static void Reset()
        {
            lock (gate)
            {
                jobs.Clear();
                (services as IDisposable)?.Dispose();
                services = null;
            }
        }
    }
}

namespace Shiny.Jobs
{
    public interface IJob
    {
        Task Run(JobInfo jobInfo, CancellationToken cancelToken);
    }

    public enum InternetAccess
    {
        None = 0,
        Any = 1,
        Unmetered = 2,
    }

    public class JobInfo
    {
        public JobInfo(Type jobType, string identifier = null)
        {
            if (jobType == null) throw new ArgumentNullException(nameof(jobType));
            if (!typeof(IJob).IsAssignableFrom(jobType) || jobType.IsAbstract)
                throw new ArgumentException($"{jobType.FullName} is not an implementation of IJob", nameof(jobType));
            Type = jobType;
            Identifier = string.IsNullOrWhiteSpace(identifier) ? jobType.AssemblyQualifiedName : identifier;
        }

        public string Identifier { get; }
        public Type Type { get; }
        public InternetAccess RequiredInternetAccess { get; set; } = InternetAccess.None;
        public bool Repeat { get; set; } = true;

        public override string ToString() => Identifier;
    }
}
