/*
 * Registers the two license services with Autofac, each as one shared instance.
 */
using Autofac;

public class AppServicesModule: Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseStatusProvider>().SingleInstance();
        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
