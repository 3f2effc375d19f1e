/*
 * Maps each route name to a page type when the shell is created, so navigation code can push these
 * pages by their string names on top of the items the shell's XAML defines.
 */
using JallaTec.Pages;

namespace JallaTec;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // Loads the shell's XAML items first; the route registrations below then add to that
        // structure.
        InitializeComponent();

        // Push-pages
        Routing.RegisterRoute("OnboardingPage",     typeof(OnboardingPage));
        Routing.RegisterRoute("LanguagePickerPage", typeof(LanguagePickerPage));
        Routing.RegisterRoute("ComposePingPage",    typeof(ComposePingPage));
        Routing.RegisterRoute("PingDetailPage",     typeof(PingDetailPage));
        Routing.RegisterRoute("ContactPolicyPage",  typeof(ContactPolicyPage));
        Routing.RegisterRoute("BlocklistPage",      typeof(BlocklistPage));
        Routing.RegisterRoute("SettingsPage",       typeof(SettingsPage));
        Routing.RegisterRoute("UpgradePage",        typeof(UpgradePage));
        Routing.RegisterRoute("AboutPage",          typeof(AboutPage));
        Routing.RegisterRoute("DiagnosticsPage",    typeof(DiagnosticsPage));
        Routing.RegisterRoute("PickContactPage",    typeof(PickContactPage));
        Routing.RegisterRoute("LicensePage",        typeof(LicensePage));
        Routing.RegisterRoute("GroupPingPage",      typeof(GroupPingPage));
        // Navigation must use these exact strings, which here match the page type names, so
        // renaming a page class does not rename its route.
        Routing.RegisterRoute("PickAllowUntilPage", typeof(PickAllowUntilPage));
    }
}
