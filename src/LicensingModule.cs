/*
 * Registers one shared LicenseFileProvider with Autofac, plus one shared SettingsLicenseProvider
 * exposed as LicenseDataProvider.
 */
using Autofac;

internal class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseFileProvider>().SingleInstance();
        builder.RegisterType<SettingsLicenseProvider>().As<LicenseDataProvider>().SingleInstance();
    }
}
