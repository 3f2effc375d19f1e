using Android.Telephony;
using Android.App;
using JallaTec.Services;

namespace JallaTec.Platforms.Android.Services;

/// <summary>
/// Sends KLocator protocol SMS bodies through SmsManager after the OS permission is granted.
/// </summary>
public class AndroidSmsService : ISmsService
{
    public bool IsSupported => true;

    /// <summary>
    /// Returns false without sending when the number or message is empty. True only means
    /// SmsManager accepted the message, not that it was delivered.
    /// </summary>
    public async Task<bool> SendAsync(string number, string message)
    {
        if (string.IsNullOrEmpty(number) || string.IsNullOrEmpty(message)) return false;
        // Sending may block, so it runs off the caller's thread. A failure gets exactly one retry
        // after 400 ms.
        if (await Task.Run(() => TrySend(number, message)).ConfigureAwait(false)) return true;

        // Second shot after a brief pause in case the first attempt failed
        // transiently.
        try { await Task.Delay(400).ConfigureAwait(false); } catch { }
        return await Task.Run(() => TrySend(number, message)).ConfigureAwait(false);
    }

    private static bool TrySend(string number, string message)
    {
        try
        {
            var sms = SmsManager.Default;
            if (sms == null) return false;

            // Fire-and-forget — no sent/delivered PendingIntents.
            // DivideMessage splits >160-char bodies into concatenated parts.
            var divided = sms.DivideMessage(message);
            // A null or single-part split falls back to a plain single-part send.
            if (divided != null && divided.Count > 1)
            {
                sms.SendMultipartTextMessage(number, null, divided, null, null);
            }
            else
            {
                sms.SendTextMessage(number, null, message, null, null);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
