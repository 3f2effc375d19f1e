using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using JallaTec.Models;
using JallaTec.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;

namespace JallaTec.Pages;

public partial class HomePage : ContentPage
{
    // Long press on a contact row: once the hold delay elapses uncancelled, suppress the
    // normal open-contact action and show the row's action menu instead.
    private async Task ContactLongPressAsync(TrustedContact contact, CancellationToken token)
    {
        try
        {
            // A release before LongPressMs cancels the token; the delay throws and nothing is
            // shown.
            await Task.Delay(LongPressMs, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // Catches a cancel arriving after the delay completed, so a late release shows no menu.
        if (token.IsCancellationRequested) return;
        try
        {
            // Row menu state is changed on the main thread; the continuation may not run there.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Suppress first so the release ending this hold does not also open the
                    // contact.
                    _vm.SuppressNextOpenContactPolicy();
                    _vm.ShowRowActions(contact);
                }
                catch { }
            });
        }
        catch { }
    }

    // Long press on a ping row: once the hold delay elapses uncancelled, suppress the
    // normal open-detail action and show the row's action menu instead.
    private async Task PingLongPressAsync(PingEvent evt, CancellationToken token)
    {
        try
        {
            await Task.Delay(LongPressMs, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        if (token.IsCancellationRequested) return;
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    _vm.SuppressNextOpenDetail();
                    _vm.ShowRowActions(evt);
                }
                catch { }
            });
        }
        catch { }
    }
}
