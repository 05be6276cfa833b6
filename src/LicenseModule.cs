/*
 * Registers the license provider and the license service as single instances, the service exposed
 * as ClientSettingsRepository.
 */
using Autofac;

internal class LicenseModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileLicenseProvider>().SingleInstance();
        builder.RegisterType<LicenseService>().As<ClientSettingsRepository>().SingleInstance();
    }
}
