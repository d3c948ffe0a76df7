/*
 * On non-Windows hosts, sets up ASP.NET Core data protection so its key XML is stored through the
 * container's FileXmlRepository. The framework's own XML encryption is switched off with
 * NullXmlEncryptor, because the repository encrypts each file itself with XmlAesCrypto.
 */
using System;
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

internal static class DataProtectionConfiguration
{
    public static void AddDataProtectionKeyStorage(this IServiceCollection services, IContainer container)
    {
        if (OperatingSystem.IsWindows())
            return;

        services.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                // The repository comes from the Autofac container, so FileXmlRepository must be
                // registered there.
                options.XmlRepository = container.Resolve<FileXmlRepository>();
            });
    }
}
