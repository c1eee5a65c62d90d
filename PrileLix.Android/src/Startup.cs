/*
 * Shiny startup for the Android head: ConfigureServices registers one background job, named after
 * the CSynchronize type, that repeats and needs only some internet access.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileLix.Synchronize;
using Shiny;
using Shiny.Jobs;

namespace PrileLix.Droid
{
    public class Startup : ShinyStartup
    {
        public override void ConfigureServices(IServiceCollection services, IPlatform platform)
        {
            //Synchronize in the background whenever there is internet
            services.RegisterJob(new JobInfo(typeof(CSynchronize), nameof(CSynchronize))
            {
                RequiredInternetAccess = InternetAccess.Any,
                Repeat = true
            });
        }
    }
}
