using JallaTec.Models;
using JallaTec.Services;
using JallaTec.ViewModels;

namespace JallaTec.Pages;

public partial class HomePage : ContentPage
{
    private readonly HomeViewModel _vm;
    private readonly ISettingsStore _settings;

    private System.Threading.CancellationTokenSource? _longPressCts;

    // Holding a row this long opens its long-press options.
    private const int LongPressMs = 700;

    public HomePage(HomeViewModel vm, ISettingsStore settings)
    {
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
        _settings = settings;
        WireScrollHooks();
        WireSosAlarm();
        SentList.ItemTemplate = CreatePingEventTemplate();
        ReceivedList.ItemTemplate = CreatePingEventTemplate();
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(HomeViewModel.Contacts) or nameof(HomeViewModel.LatestLocated)) UpdateConnectedCard();
        };
    }

    private bool _scrollHooksWired;

    // When HomeViewModel fires one of these events, we scroll the matching
    // CollectionView back to its top in response.
    private void WireScrollHooks()
    {
        if (_scrollHooksWired) return;
        _scrollHooksWired = true;

        _vm.ScrollSentToTopRequested += () =>
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                try { if (SentList.ItemsSource != null) SentList.ScrollTo(0, position: Microsoft.Maui.Controls.ScrollToPosition.Start, animate: true); }
                catch { }
            });
        _vm.ScrollReceivedToTopRequested += () =>
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                try { if (ReceivedList.ItemsSource != null) ReceivedList.ScrollTo(0, position: Microsoft.Maui.Controls.ScrollToPosition.Start, animate: true); }
                catch { }
            });
    }

    private bool _onboardingNavigatedOnce;
    private bool _diagnosticsShownOnce;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { _vm.Refresh(); } catch { }
#if ANDROID
        OfferSosStop(Platforms.Android.SosAlarm.Sounding);
#endif

        // An error stored by the last run opens the diagnostics once, before the onboarding gate.
        if (!_diagnosticsShownOnce && !string.IsNullOrEmpty(Preferences.Get("klocator.lastError", "")))
        {
            _diagnosticsShownOnce = true;
            try { await Shell.Current.GoToAsync("DiagnosticsPage"); } catch { }
            return;
        }

        // First-launch onboarding gate. Only fires once per page instance (flag),
        // and only when OnboardingCompleted is still false.
        if (!_settings.OnboardingCompleted && !_onboardingNavigatedOnce)
        {
            _onboardingNavigatedOnce = true;
            try
            {
                await Task.Delay(150); // let the page settle so the modal-on-stack feels natural
                await Shell.Current.GoToAsync("OnboardingPage");
            }
            catch { }
        }
    }

    private void OnRowPressed(object sender, System.EventArgs e)
    {
        _longPressCts?.Cancel();
        _longPressCts = new System.Threading.CancellationTokenSource();
        var token = _longPressCts.Token;
        var evt = (sender as Button)?.CommandParameter as Models.PingEvent;
        if (evt == null) return;
        // Suppress the long-press popup while in selection mode — the
        // tap command will toggle selection instead.
        if (_vm.IsSelectionMode) return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(LongPressMs, token);
            if (token.IsCancellationRequested) return;
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                var action = await DisplayActionSheet("Replay", null, null,
                    "🔁  Go to Replay Room",
                    "🛡  Show who was notified");
                if (action == "🛡  Show who was notified")
                    _vm.OpenContactPrompt(evt);
                else if (action == "🔁  Go to Replay Room")
                    _vm.OpenReplay(evt);
            });
        }, token);
    }

    private void OnRowReleased(object sender, System.EventArgs e)
    {
        _longPressCts?.Cancel();
        _longPressCts = null;
    }

    private void OnContactRowPressed(object sender, System.EventArgs e)
    {
        _longPressCts?.Cancel();
        _longPressCts = new System.Threading.CancellationTokenSource();
        var token = _longPressCts.Token;
        var c = (sender as Button)?.CommandParameter as Models.TrustedContact;
        if (c == null) return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(LongPressMs, token);
            if (token.IsCancellationRequested) return;
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                _vm.OpenContactDetail(c);
            });
        }, token);
    }

    private void OnContactRowReleased(object sender, System.EventArgs e)
    {
        _longPressCts?.Cancel();
        _longPressCts = null;
    }

    private async void OnMoreMenuClicked(object sender, System.EventArgs e)
    {
        var pauseOpt = _vm.IsMuted ? "🔔  Resume Auto-Reply" : "🔕  Pause Auto-Reply";
        var action = await DisplayActionSheet(
            "Zalrevio Locator", "Cancel", null,
            pauseOpt,
            "📘  About Us",
            "⚙️  Settings",
            "📤  Share this App", "⭐  Rate this App",
            "💎  License / Upgrade");
        if (action == pauseOpt) { if (_vm.ToggleMuteCommand.CanExecute(null)) _vm.ToggleMuteCommand.Execute(null); }
        else if (action == "📘  About Us") { if (_vm.OpenAboutCommand.CanExecute(null)) _vm.OpenAboutCommand.Execute(null); }
        else if (action == "⚙️  Settings") { if (_vm.OpenSettingsCommand.CanExecute(null)) _vm.OpenSettingsCommand.Execute(null); }
        else if (action == "📤  Share this App") await SharePromoAsync();
        else if (action == "⭐  Rate this App")
        {
            try { await Launcher.Default.OpenAsync(new Uri("https://play.google.com/store/apps/details?id=com.kaizenapps.locator")); }
            catch { }
        }
        else if (action == "💎  License / Upgrade") { if (_vm.OpenUpgradeCommand.CanExecute(null)) _vm.OpenUpgradeCommand.Execute(null); }
    }

    // Promo share — copy share JPG to cache + ACTION_SEND with FileProvider + structured text
    // fallback so the link survives even if the image attachment somehow drops.
    private async Task SharePromoAsync()
    {
        try
        {
            var imagePath = await CopyShareImageToCacheAsync();
            var text = BuildShareText();
            DoAndroidShare(imagePath, text, "Zalrevio Locator");
        }
        catch { /* user dismissed the picker or a permission flap */ }
    }

    private static string BuildShareText() =>
        "📍 Zalrevio Locator — \"where are you?\" answered over SMS.\n\n" +
        "No cloud, no tracking, no app needed on their end. Send a ping; they reply with their location; you see them on a map. Free.\n\n" +
        "→ https://locator-app.example/locator.html\n" +
        "→ https://play.google.com/store/apps/details?id=com.kaizenapps.locator";

    private static async Task<string> CopyShareImageToCacheAsync()
    {
        var cachePath = Path.Combine(FileSystem.CacheDirectory, "zalrevio_locator_share.jpg");
        if (!File.Exists(cachePath))
        {
            using var src = await FileSystem.OpenAppPackageFileAsync("share_preview.jpg");
            using var dst = File.Create(cachePath);
            await src.CopyToAsync(dst);
        }
        return cachePath;
    }

    private static void DoAndroidShare(string imagePath, string text, string subject)
    {
        var ctx = Android.App.Application.Context;
        var file = new Java.IO.File(imagePath);
        var authority = ctx.PackageName + ".shareprovider";
        var uri = AndroidX.Core.Content.FileProvider.GetUriForFile(ctx, authority, file);

        var send = new Android.Content.Intent(Android.Content.Intent.ActionSend);
        send.SetType("image/jpeg");
        send.PutExtra(Android.Content.Intent.ExtraStream, uri);
        send.PutExtra(Android.Content.Intent.ExtraText, text);
        send.PutExtra(Android.Content.Intent.ExtraSubject, subject);
        send.AddFlags(Android.Content.ActivityFlags.GrantReadUriPermission);

        var chooser = Android.Content.Intent.CreateChooser(send, "Share Zalrevio Locator");
        chooser.AddFlags(Android.Content.ActivityFlags.NewTask);
        ctx.StartActivity(chooser);
    }

    private async void OnContactsFilterClicked(object sender, System.EventArgs e)
    {
        var action = await DisplayActionSheet("Filter Contacts", "Cancel", null,
            "All", "🚨 Family", "⭐ Always allow", "⌛ Ask each time", "🔕 Always deny", "🔁 Recurring auto-ping");
        switch (action)
        {
            case "All": _vm.FilterContactsAllCommand.Execute(null); break;
            case "🚨 Family": _vm.FilterContactsFamilyCommand.Execute(null); break;
            case "⭐ Always allow": _vm.FilterContactsAllowCommand.Execute(null); break;
            case "⌛ Ask each time": _vm.FilterContactsAskCommand.Execute(null); break;
            case "🔕 Always deny": _vm.FilterContactsDenyCommand.Execute(null); break;
            case "🔁 Recurring auto-ping": _vm.FilterContactsRecurringCommand.Execute(null); break;
        }
    }

    // ── Android hardware BACK ────────────────────────────────────────────────────
    // Priority: exit selection mode → switch back to Sent tab from any other tab →
    // (otherwise) default Shell back.
    protected override bool OnBackButtonPressed()
    {
        try
        {
            if (_vm.IsSelectionMode)
            {
                _vm.ExitSelectionModeCommand.Execute(null);
                return true;
            }
            if (_vm.ActiveTab != ViewModels.HomeTab.Sent)
            {
                _vm.ActiveTab = ViewModels.HomeTab.Sent;
                return true;
            }
        }
        catch { /* fall through to base handler */ }
        return base.OnBackButtonPressed();
    }
}
