using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Builds the server's one container.
/// </summary>
public class AutofacConfiguratorFactory
{
    private readonly ContainerBuilder _builder = new();

    public static AutofacConfiguratorFactory Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
    {
        var factory = new AutofacConfiguratorFactory();
        var builder = factory._builder;
        // Logs go through ApplicationLog.Writer; each ILogger<T> resolves to a Logger<T> over this
        // factory.
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddProvider(ApplicationLog.Writer))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));

        builder.RegisterInstance(appSettings);
        // Each resolve takes a new snapshot, so it reflects the settings at that moment.
        builder.Register(_ => appSettings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(startupArguments);
        builder.RegisterInstance(runtimeContext);
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<Database>().SingleInstance();
        builder.RegisterType<DatabaseExecutor>().SingleInstance();

        // Startup services start in this order.
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ScreenshotStorageConfigurationService>().As<IStartupService>().SingleInstance();

        builder.RegisterModule<ManicTimeAuthenticationModule>();
        // Takes appSettings directly because it initializes DeploymentFileHelper while
        // registering.
        builder.RegisterLicensing(appSettings);
        builder.RegisterUsers();
        // Primary teams: updated after the storage starts and after each team save.
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        // Team saves reach subscribers through TeamDatabase.Saved.
        builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        builder.RegisterPrimaryTeams();

        // Sign-in
        builder.RegisterType<UserCache>().SingleInstance();
        builder.RegisterType<Uris>().As<IUris>();
        return factory;
    }

    public IServiceProvider Configure()
    {
        IContainer container = null;
        // The lambda reads the variable only when resolved, so it sees the built container;
        // resolving IContainer during Build would give null.
        _builder.Register(_ => container).As<IContainer>().ExternallyOwned();
        container = _builder.Build();
        return new AutofacServiceProvider(container);
    }
}
