/*
 * On hosts other than Windows, sets up ASP.NET Core data protection so that key XML is stored
 * through the AppSettingsXmlRepository resolved from the given Autofac container. The null XML
 * encryptor is used there, and the repository applies its own AES encryption to each file. On
 * Windows nothing is registered.
 */
using Autofac;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionAutofacExtensions
{
    public static void AddAutofacKeyRepository(this IServiceCollection services, IContainer container)
    {
        if (!OperatingSystem.IsWindows())
        {
            void ConfigureKeyManagement(KeyManagementOptions options)
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = container.Resolve<AppSettingsXmlRepository>();
            }

            services.AddDataProtection()
                .AddKeyManagementOptions(ConfigureKeyManagement);
        }
    }
}
