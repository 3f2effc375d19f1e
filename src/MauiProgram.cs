/*
 * Builds the app's dependency container, with App as the root and two font aliases, and then every
 * service, view model and page. App's constructor gets its localization, contacts, policy and
 * scheduler services from these registrations. Singletons share one instance, and so one state,
 * across every consumer. Transient types are created anew each time they are resolved.
 */
using JallaTec.Pages;
using JallaTec.Platforms.Android.Services;
using JallaTec.Services;
using JallaTec.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // The first argument is the font file name; XAML refers to the font by the second
                // argument, the alias.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        // -------- Services --------
        builder.Services.AddSingleton<ISettingsStore, SettingsStore>();
        // As singletons, each store keeps one shared state, so a change made on one page is seen
        // by every other page that injects it.
        builder.Services.AddSingleton<IPingStore, PingStore>();
        builder.Services.AddSingleton<IPolicyStore, PolicyStore>();
        builder.Services.AddSingleton<ILocalizationService, LocalizationService>();
        builder.Services.AddSingleton<ILicenseService, LicenseService>();
        // PingSender is registered by its concrete type, so consumers must ask for PingSender
        // itself rather than an interface.
        builder.Services.AddSingleton<PingSender>();

        // Android implementations
        builder.Services.AddSingleton<ISmsService, AndroidSmsService>();
        builder.Services.AddSingleton<ILocationService, AndroidLocationService>();
        builder.Services.AddSingleton<IGeocodingService, AndroidGeocodingService>();
        builder.Services.AddSingleton<IContactsService, AndroidContactsService>();
        builder.Services.AddSingleton<INotificationService, AndroidNotificationService>();
        // App's constructor resolves this scheduler at launch and calls RescheduleAll with the
        // policy store's trusted contacts.
        builder.Services.AddSingleton<IAutoPingScheduler, AndroidAutoPingScheduler>();

        // -------- ViewModels --------
        builder.Services.AddSingleton<HomeViewModel>();
        builder.Services.AddTransient<ComposePingViewModel>();
        builder.Services.AddTransient<PingDetailViewModel>();
        builder.Services.AddTransient<ContactPolicyViewModel>();
        builder.Services.AddTransient<BlocklistViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<LanguagePickerViewModel>();
        builder.Services.AddTransient<UpgradeViewModel>();
        builder.Services.AddTransient<OnboardingViewModel>();
        builder.Services.AddTransient<PickContactViewModel>();
        builder.Services.AddTransient<LicenseViewModel>();
        builder.Services.AddTransient<GroupPingViewModel>();
        builder.Services.AddTransient<PickAllowUntilViewModel>();

        // -------- Pages --------
        builder.Services.AddTransient<DiagnosticsPage>();
        // HomePage is the one page not registered as an AppShell route, and it is reused as one
        // instance.
        builder.Services.AddSingleton<HomePage>();
        // Push-pages get a fresh ViewModel on every navigation.
        builder.Services.AddTransient<ComposePingPage>();
        builder.Services.AddTransient<PingDetailPage>();
        builder.Services.AddTransient<ContactPolicyPage>();
        builder.Services.AddTransient<BlocklistPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<LanguagePickerPage>();
        builder.Services.AddTransient<UpgradePage>();
        builder.Services.AddTransient<AboutPage>();
        builder.Services.AddTransient<OnboardingPage>();
        builder.Services.AddTransient<PickContactPage>();
        builder.Services.AddTransient<LicensePage>();
        builder.Services.AddTransient<GroupPingPage>();
        builder.Services.AddTransient<PickAllowUntilPage>();

        // Build seals the container, so every registration has to come before this call.
        return builder.Build();
    }
}
