using System.Globalization;
using System.Text.RegularExpressions;

namespace JallaTec.Services;

/// <summary>
/// SMS handshake grammar between two ZalrevioLocator devices.
///
/// Tokens are bracketed (<c>[KZL-REQ:ab12]</c>) and carry a short correlation id
/// that ties a reply to the request it answers.
/// Invalid or unknown tokens parse as <see cref="MessageKind.Unrelated"/>.
/// </summary>
public static class SmsProtocol
{
    public const string Brand = "ZalrevioLocator";

    /// <summary>
    /// Correlation ids are 4–8 ASCII letters or digits. NewCorrelationId emits 4, within that
    /// range.
    /// </summary>
    private static readonly Regex RequestRe = new(@"\[KZL-REQ:([A-Za-z0-9]{4,8})\]", RegexOptions.Compiled);
    private static readonly Regex LocationRe = new(@"\[KZL-LOC:([A-Za-z0-9]{4,8})(?::(\d{8,12}))?\]", RegexOptions.Compiled);
    private static readonly Regex DenyRe = new(@"\[KZL-DENY:([A-Za-z0-9]{4,8})\]", RegexOptions.Compiled);
    // SOS = urgent location request; the follow-up [KZL-SOSACK:cid:seconds] reports
    // how long the receiver's alarm sounded before it was stopped.
    private static readonly Regex SosRe = new(@"\[KZL-SOS:([A-Za-z0-9]{4,8})\]", RegexOptions.Compiled);
    private static readonly Regex SosAckRe = new(@"\[KZL-SOSACK:([A-Za-z0-9]{4,8})(?::(\d{1,5}))?\]", RegexOptions.Compiled);
    // Silent variant of [KZL-REQ:cid].
    private static readonly Regex SilentReqRe = new(@"\[KZL-SREQ:([A-Za-z0-9]{4,8})\]", RegexOptions.Compiled);
    /// <summary>
    /// This is matched against the whole body, and the first pair found wins. BuildLocationReply
    /// puts the coordinates before the map link for that reason. At least 3 decimals are required,
    /// and F6 gives 6.
    /// </summary>
    private static readonly Regex CoordRe = new(@"(-?\d{1,3}\.\d{3,8})\s*,\s*(-?\d{1,3}\.\d{3,8})", RegexOptions.Compiled);

    public enum MessageKind { Unrelated, Request, Location, Denial, Sos, SosAck, SilentRequest }

    /// <param name="AlarmDurationSeconds">SosAck only — how long the receiver's alarm played before being stopped. Null when the token carries no duration.</param>
    public record ParseResult(MessageKind Kind, string CorrelationId, double? Latitude, double? Longitude, DateTime? GpsFixUtc, int? AlarmDurationSeconds = null);

    public static ParseResult Parse(string body)
    {
        // A null or empty body parses as Unrelated with an empty correlation id.
        if (string.IsNullOrEmpty(body)) return new ParseResult(MessageKind.Unrelated, "", null, null, null);

        // Location reply is checked first, then the other tokens.
        Match m = LocationRe.Match(body);
        if (m.Success)
        {
            double? lat = null, lng = null;
            Match coord = CoordRe.Match(body);
            // A LOC token without a parseable coordinate pair still yields a Location result, with
            // null latitude and longitude.
            if (coord.Success
                && double.TryParse(coord.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double la)
                && double.TryParse(coord.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo))
            {
                lat = la; lng = lo;
            }
            DateTime? fixUtc = null;
            // Group 2 is unsuccessful when the token has no timestamp, and fixUtc then stays null.
            if (m.Groups.Count > 2 && m.Groups[2].Success
                && long.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long epoch))
            {
                // Twelve digits can exceed the largest Unix second DateTimeOffset accepts, and
                // FromUnixTimeSeconds throws in that case.
                try { fixUtc = DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime; }
                catch { /* malformed epoch from a buggy sender; ignore the field but keep the location */ }
            }
            return new ParseResult(MessageKind.Location, m.Groups[1].Value, lat, lng, fixUtc);
        }

        m = DenyRe.Match(body);
        if (m.Success) return new ParseResult(MessageKind.Denial, m.Groups[1].Value, null, null, null);

        m = SosAckRe.Match(body);
        if (m.Success)
        {
            int? ackSec = null;
            // At most five digits (99999 s) are captured, so the value always fits an int.
            if (m.Groups.Count > 2 && m.Groups[2].Success
                && int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sec))
            {
                ackSec = sec;
            }
            return new ParseResult(MessageKind.SosAck, m.Groups[1].Value, null, null, null, ackSec);
        }

        m = SosRe.Match(body);
        if (m.Success) return new ParseResult(MessageKind.Sos, m.Groups[1].Value, null, null, null);

        m = SilentReqRe.Match(body);
        if (m.Success) return new ParseResult(MessageKind.SilentRequest, m.Groups[1].Value, null, null, null);

        m = RequestRe.Match(body);
        if (m.Success) return new ParseResult(MessageKind.Request, m.Groups[1].Value, null, null, null);

        return new ParseResult(MessageKind.Unrelated, "", null, null, null);
    }

    public static string NewCorrelationId()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        Span<char> buf = stackalloc char[4];
        var rnd = Random.Shared;
        // 36^4 = 1,679,616 possible ids, drawn from the shared non-cryptographic generator.
        for (int i = 0; i < buf.Length; i++) buf[i] = chars[rnd.Next(chars.Length)];
        return new string(buf);
    }

    public static string BuildRequest(string askerName, string correlationId)
        => $"{Brand}: {askerName} is asking your location. Reply via the app or ignore.  [KZL-REQ:{correlationId}]";

    public static string BuildSilentRequest(string askerName, string correlationId)
        => $"{Brand}: {askerName} requested your location.  [KZL-SREQ:{correlationId}]";

    public static string BuildLocationReply(double lat, double lng, string correlationId, DateTime? gpsFixUtc = null)
    {
        // Invariant formatting — important on locales using comma as decimal separator.
        string la = lat.ToString("F6", CultureInfo.InvariantCulture);
        string lo = lng.ToString("F6", CultureInfo.InvariantCulture);
        // Include GPS-fix-time as an extra field when available; receivers still capture the cid and treat the trailing field as optional.
        string token = gpsFixUtc is null
            ? "[KZL-LOC:" + correlationId + "]"
            : $"[KZL-LOC:{correlationId}:{new DateTimeOffset(gpsFixUtc.Value, TimeSpan.Zero).ToUnixTimeSeconds()}]";
        return $"{Brand}: I'm at {la},{lo}  https://maps.google.com/?q={la},{lo}  {token}";
    }

    public static string BuildDenyReply(string correlationId)
        => $"{Brand}: I can't share my location right now.  [KZL-DENY:{correlationId}]";

    public static string BuildSosRequest(string askerName, string correlationId)
        => $"{Brand}: \U0001F6A8 EMERGENCY \u2014 {askerName} is requesting your location urgently. Please respond.  [KZL-SOS:{correlationId}]";

    public static string BuildSosAck(string correlationId, int alarmDurationSeconds)
    {
        // Negative durations are sent as 0. The parser accepts at most five digits for this field.
        int seconds = Math.Max(0, alarmDurationSeconds);
        return $"{Brand}: \U0001F6A8 SOS alarm sounded for {seconds}s and was stopped.  [KZL-SOSACK:{correlationId}:{seconds}]";
    }
}
