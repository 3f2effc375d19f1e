/*
 * Binds the page to a view model, refreshes its contact data each time the page appears, and turns
 * an action-sheet choice of auto-ping interval into the matching view model command.
 */
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class ContactPolicyPage : ContentPage
{
    private readonly ContactPolicyViewModel _vm;

    public ContactPolicyPage(ContactPolicyViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Any exception from the refresh is discarded, so the page still appears.
        try { _vm.RefreshContact(); } catch { }
    }

    private async void OnAutoPingScheduleClicked(object sender, EventArgs e)
    {
        string? pick = await DisplayActionSheet("Auto-ping schedule", "Cancel", null,
            "OFF", "Every 10 minutes", "Every 1 hour", "Every 4 hours", "Every 24 hours", "Every 7 days", "Every 15 days");
        // Cancel, dismissing the sheet (null) or any unmatched text runs no command, so each case
        // must match its action-sheet label exactly. The command suffix is the label in minutes,
        // for example 24 hours × 60 = 1440.
        switch (pick)
        {
            case "OFF":                 _vm.SetAutoPingOffCommand.Execute(null); break;
            case "Every 10 minutes":    _vm.SetAutoPing10Command.Execute(null); break;
            case "Every 1 hour":        _vm.SetAutoPing60Command.Execute(null); break;
            case "Every 4 hours":       _vm.SetAutoPing240Command.Execute(null); break;
            case "Every 24 hours":      _vm.SetAutoPing1440Command.Execute(null); break;
            case "Every 7 days":        _vm.SetAutoPing10080Command.Execute(null); break;
            case "Every 15 days":       _vm.SetAutoPing21600Command.Execute(null); break;
        }
    }
}
