using Autofac;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One DirectoryXmlRepository for the whole container.
        builder.RegisterType<DirectoryXmlRepository>().SingleInstance();
    }
}
