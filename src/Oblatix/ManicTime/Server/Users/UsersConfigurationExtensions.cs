using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.UserSession;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UsersConfigurationExtensions
{
    public static ContainerBuilder RegisterUsers(this ContainerBuilder builder)
    {
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<UserContextAccessor>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        return builder;
    }
}
