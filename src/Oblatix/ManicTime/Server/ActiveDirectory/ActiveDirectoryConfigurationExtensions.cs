/*
 * Registers WindowsActiveDirectoryApi in Autofac as the one shared IActiveDirectoryApi, but only
 * on Windows. Elsewhere nothing is registered, and the builder is returned for chaining.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.Hosting;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
        }

        return builder;
    }
}
