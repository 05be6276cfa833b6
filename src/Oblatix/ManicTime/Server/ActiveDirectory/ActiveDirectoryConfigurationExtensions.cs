/*
 * Registers the Windows Active Directory API with Autofac only on Windows, and declares the
 * records used for groups, users and domains. On other platforms this method registers nothing for
 * IActiveDirectoryApi.
 */
using System.Collections.Generic;
using Autofac;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public static class ActiveDirectoryConfigurationExtensions
    {
#pragma warning disable CA1416  // Windows only code
        public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
        {
            if (OperatingSystem.IsWindows())
            {
                // SingleInstance makes the container hand out one shared instance for its
                // lifetime.
                builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
            }
            
            return builder;
        }
#pragma warning restore CA1416
    }

    public record ActiveDirectoryGroup(
        string Sid,
        string Name, 
        IReadOnlyList<ActiveDirectoryUser> Users);

    public record ActiveDirectoryUser(
        string Sid,
        string Name,
        string Username);

    public record ActiveDirectoryDomain(
        string Name);
}
