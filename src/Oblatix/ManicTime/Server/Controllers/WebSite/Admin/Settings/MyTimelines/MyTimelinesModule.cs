/*
 * Registers MyTimelinesControllerService with Autofac, one instance per lifetime scope, shared by
 * everything resolved within that scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MyTimelinesControllerService>()
                .InstancePerLifetimeScope();
        }
    }
}
