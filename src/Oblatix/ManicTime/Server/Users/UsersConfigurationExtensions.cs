using Autofac;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.Directory;
using Oblatix.ManicTime.Server.Features.Licensing;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Server.Users.UserQuery;
using Oblatix.ManicTime.Server.Users.UserSession;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UsersConfigurationExtensions
{
    public static ContainerBuilder RegisterUsers(this ContainerBuilder builder)
    {
        // Every registration here is a single instance. Resolving through the web host's child
        // scope gives the same objects.
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.RegisterType<TeamMembersChecker>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        // Registered as all of its interfaces, so the scope factory, the user accessor and the
        // token accessor are one object.
        builder.RegisterType<UserContextAccessor>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();

        // AsSelf and IUserService resolve to the same single instance.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<VisibleUsersChecker>().SingleInstance();
        // Its members are supported on Windows only; registering it works on every platform.
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<UserController>().SingleInstance();
        builder.RegisterType<ActivationConfigurationProvider>().SingleInstance();
        builder.RegisterType<ActiveDirectoryConnectionModel>().SingleInstance();
        // Adds the directory registrations after the types they share with this method are
        // registered.
        builder.RegisterActiveDirectory();

        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        return builder;
    }
}
