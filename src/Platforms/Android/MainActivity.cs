/*
 * The launcher activity reads a deep-link extra from the intent that starts or reuses it and sets
 * the home screen's tab to match.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using JallaTec.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace JallaTec;

/// <summary>
/// SingleTop routes a relaunch into the running instance through OnNewIntent instead of stacking a
/// second one; the listed configuration changes are handled without recreating the activity.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode
                           | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        ApplyDeepLink(Intent);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        // Under SingleTop, a notification tap while the activity is running arrives here rather
        // than in OnCreate.
        ApplyDeepLink(intent);
    }

    // The notifications put "klocator.deeplink" = "received" or "sent" in their launch
    // intent; the home screen switches to that bucket.
    private static void ApplyDeepLink(Intent? intent)
    {
        HomeTab? tab = intent?.GetStringExtra("klocator.deeplink") switch
        {
            "received" => HomeTab.Received,
            "sent" => HomeTab.Sent,
            _ => null,
        };
        // Does nothing when the extra is absent or unknown, or when HomeViewModel can't be
        // resolved from the service container.
        if (tab is not null && IPlatformApplication.Current?.Services.GetService<HomeViewModel>() is { } home)
            home.ActiveTab = tab.Value;
    }
}
