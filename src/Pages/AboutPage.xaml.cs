/*
 * Shows the version and build from AppInfo, pops one level off the Shell stack on back, and opens
 * a fixed web page, ignoring any launch failure.
 */
namespace JallaTec.Pages;

public partial class AboutPage : ContentPage
{
    public AboutPage()
    {
        InitializeComponent();
        VersionLabel.Text = $"Version {AppInfo.Current.VersionString} (build {AppInfo.Current.BuildString})";
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("..");

    private async void OnLinkTapped(object sender, TappedEventArgs e)
    {
        try { await Launcher.Default.OpenAsync(new Uri("https://studio.example/about")); } catch { }
    }
}
