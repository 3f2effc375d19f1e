/*
 * Code-behind for the settings screen: it binds to the SettingsViewModel passed to its
 * constructor, re-applies settings each time it appears, and turns action-sheet picks for default
 * contact policy and location accuracy into view-model commands.
 */
using JallaTec.ViewModels;
using JallaTec.Models;

namespace JallaTec.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _vm;

    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Any exception from ApplyAll is swallowed, so a failure there cannot stop the page from
        // showing.
        try { _vm.ApplyAll(); } catch { }
    }

    private async void OnDefaultPolicyClicked(object? sender, EventArgs e)
    {
        var choice = await DisplayActionSheet(
            "When a new contact pings me", "Cancel", null,
            "⭐ Always allow", "⌛ Ask each time", "🔕 Always deny");

        // Cases match the exact button text, so these labels must stay identical to the ones
        // passed above; Cancel or any other result changes nothing.
        switch (choice)
        {
            case "⭐ Always allow": _vm.SetPolicyAllowCommand.Execute(null); break;
            case "⌛ Ask each time": _vm.SetPolicyAskCommand.Execute(null); break;
            case "🔕 Always deny":  _vm.SetPolicyDenyCommand.Execute(null); break;
        }
    }

    private async void OnAccuracyClicked(object? sender, EventArgs e)
    {
        var choice = await DisplayActionSheet(
            "Location accuracy", "Cancel", null,
            "🎯 Best (GPS)", "⚖ Balanced", "🔋 Battery saver");

        switch (choice)
        {
            case "🎯 Best (GPS)":     _vm.SetAccuracyBestCommand.Execute(null); break;
            case "⚖ Balanced":       _vm.SetAccuracyBalancedCommand.Execute(null); break;
            case "🔋 Battery saver": _vm.SetAccuracySaverCommand.Execute(null); break;
        }
    }
}
