/*
 * Registers the license resolver and the licensing settings updater as single instances.
 */
using Autofac;

public class SettingsUpdaterModule : Autofac.Module
{
    protected override void Load(ContainerBuilder cb)
    {
        cb.RegisterType<LicenseResolver>().SingleInstance();
        cb.RegisterType<LicensingSettingsUpdater>().SingleInstance();
    }
}
