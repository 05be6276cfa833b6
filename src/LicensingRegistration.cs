using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.DocumentDb;

internal static class LicensingRegistration
{
    /// <summary>
    /// Licensing, client settings and the WebCat API keys: the cloud key with multitenancy, the
    /// derived one otherwise.
    /// </summary>
    public static void RegisterLicensing(this ContainerBuilder builder, GlobalAppSettings appSettings)
    {
        // Runs at registration: WriteLicensing reads the settings given here.
        DeploymentFileHelper.Initialize(appSettings);
        // ExternallyOwned: the container does not dispose this provider when a scope ends.
        builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();
        builder.RegisterModule<LicenseModule>();
        builder.RegisterModule<SettingsUpdaterModule>();
        builder.RegisterType<DefaultNameProvider>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentFingerprintProvider>();
        builder.RegisterType<DerivedApiKeyProvider>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
        // Chosen on each resolve from a fresh settings snapshot, so the multitenancy setting at
        // that moment decides.
        builder.Register<IWebCatApiKeyProvider>(c => c.Resolve<IGlobalAppSettingsSnapshot>().MultitenancyEnabled()
            ? c.Resolve<CloudWebCatApiKeyProvider>()
            : c.Resolve<DerivedApiKeyProvider>());
    }
}
