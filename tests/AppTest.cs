using System.Reflection;
using JallaTec.Services;
using Microsoft.Extensions.DependencyInjection;
using StandIn;
using Xunit;

namespace JallaTec.Tests;

/// <summary>Starts the app as Android does: MainApplication builds it through MauiProgram, MainActivity opens its window.</summary>
public abstract class AppTest : TestState
{
    /// <summary>
    /// Valid only after Start has built the app.
    /// </summary>
    protected IServiceProvider Services => IPlatformApplication.Current!.Services;

    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected static Page Current => Shell.Current.CurrentPage!;

    protected static T Vm<T>() => (T)Current.BindingContext!;

    /// <param name="open">False when an SMS or alarm wakes the app without its window.</param>
    protected void Start(bool onboarded = true, bool open = true)
    {
        // Permissions are granted before the process starts so the app sees them from its first
        // check.
        Host.Granted.UnionWith(new[]
        {
            "android.permission.SEND_SMS", "android.permission.RECEIVE_SMS", "android.permission.READ_SMS",
            "android.permission.READ_CONTACTS", "android.permission.ACCESS_FINE_LOCATION", "android.permission.POST_NOTIFICATIONS",
        });
        // Written before the process starts, since the app reads it at launch.
        new SettingsStore().OnboardingCompleted = onboarded;
        Host.StartProcess<MainApplication>();
        if (open) Host.Open<MainActivity>();
        // The app loads its translations in the background; the tests read their text.
        Assert.True(SpinWait.SpinUntil(() => Get<ILocalizationService>()["Menu_Close_Option"] != "Menu_Close_Option", 5000));
    }

    protected static async Task<T> Open<T>(string route, Dictionary<string, object>? query = null)
    {
        await Shell.Current.GoToAsync(route, query ?? new Dictionary<string, object>());
        // Pages without a binding context are returned themselves.
        return Assert.IsType<T>(Current.BindingContext ?? Current);
    }

    /// <summary>Raises a page's event handler, as a tap on the control wired to it does.</summary>
    protected static void Raise(object page, string handler, EventArgs? args = null)
        => page.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, new object?[] { null, args ?? EventArgs.Empty });

    /// <summary>A named element of a page (an x:Name field).</summary>
    protected static T Named<T>(object page, string name)
        => (T)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!;

    protected static async Task Until(Func<bool> condition)
    {
        // Polls for up to 250 × 20 ms, about 5 s; the final assert checks once more.
        for (int i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }
}
