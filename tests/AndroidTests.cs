using JallaTec.Models;
using JallaTec.Services;
using JallaTec.ViewModels;
using Microsoft.Maui.Devices.Sensors;
using StandIn;
using Xunit;
using Kind = JallaTec.Services.SmsProtocol.MessageKind;

namespace JallaTec.Tests;

/// <summary>The Android side: SMS through the receiver, alarms, notifications and the activity.</summary>
public class AndroidTests : AppTest
{
    /// <summary>
    /// The default sender of every incoming SMS in these tests.
    /// </summary>
    private const string Ann = "+4712345678";

    private static Task Sms(string text, string from = Ann) => Host.DeliverSmsAsync(from, text);

    /// <summary>
    /// Parses the SMS sent at that index; it throws if fewer were sent.
    /// </summary>
    private static SmsProtocol.ParseResult Sent(int index) => SmsProtocol.Parse(Host.SentSms[index].Text);

    [Fact]
    public async Task BlockedNumberIsDroppedAndCounted()
    {
        Start();
        Get<IPolicyStore>().Block(Ann, "Ann");
        await Sms(SmsProtocol.BuildRequest("Ann", "ab12"));
        // A blocked sender is dropped before any ping is stored, and only the drop count on its
        // entry changes.
        Assert.Equal(1, Get<IPolicyStore>().BlockedContacts[0].SilentDropCount);
        Assert.Empty(Get<IPingStore>().All());
    }

    [Fact]
    public async Task MutedPhoneAnswersNothing()
    {
        Start();
        Host.Fix = new Location(59.9, 10.7);
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.AlwaysAllow);
        // With the mute on, even an always-allowed contact gets no ping stored and no reply.
        Get<ISettingsStore>().EnableMute(null);
        await Sms(SmsProtocol.BuildRequest("Ann", "ab12"));
        Assert.Empty(Get<IPingStore>().All());
        // Once the mute ends, the next request is the only one answered.
        Get<ISettingsStore>().DisableMute();
        await Sms(SmsProtocol.BuildRequest("Ann", "cd34"));
        // The reply to an allowed request is not finished when delivery returns, so the test polls
        // for it.
        await Until(() => Get<IPingStore>().All().Count > 0);
        Assert.Equal("cd34", Assert.Single(Get<IPingStore>().All()).CorrelationId);
        Assert.Single(Host.SentSms);
        Assert.Equal("cd34", Sent(0).CorrelationId);
    }

    [Fact]
    public async Task AlwaysAllowIsAnsweredWithTheFix()
    {
        Start();
        Host.Fix = new Location(59.913868, 10.752245) { Accuracy = 9 };
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.AlwaysAllow);
        await Sms(SmsProtocol.BuildRequest("Ann", "ab12"));
        await Until(() => Get<IPingStore>().All().Count == 1);
        Assert.Equal((Kind.Location, "ab12", 59.913868), (Sent(0).Kind, Sent(0).CorrelationId, Sent(0).Latitude));
        Assert.Equal(PingStatus.AutoApproved, Get<IPingStore>().All()[0].Status);
    }

    [Fact]
    public async Task AskEachTimeWaitsAndNotifiesButASilentRequestOnlyWaits()
    {
        Host.Contacts.Add(new HostContact("3", "Ann", Ann));
        Start();
        // A request is still recognised with other text ahead of it.
        await Sms("Hi! " + SmsProtocol.BuildRequest("Ann", "ab12"));
        await Sms(SmsProtocol.BuildSilentRequest("Ann", "cd34"));
        var pings = Get<IPingStore>().All();
        // No rule is set for Ann, so both requests wait; Ann is in the phone's contacts, so both
        // count as saved.
        Assert.All(pings, p => Assert.True(p.IsIncomingPending && p.IsContactSaved));
        // Sorted by id, "ab12" is the ordinary request and "cd34" the silent one.
        Assert.Equal(new[] { false, true }, pings.OrderBy(p => p.CorrelationId).Select(p => p.IsSilent));
        // Only the ordinary request raises a notification.
        Assert.Equal("Ann is asking your location", Assert.Single(Host.Notifications).Title);
        Assert.Empty(Host.SentSms);
    }

    [Fact]
    public async Task BlockRuleAnswersWithADenial()
    {
        Start();
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.Block);
        await Sms(SmsProtocol.BuildRequest("Ann", "ab12"));
        Assert.Equal((Kind.Denial, "ab12"), (Sent(0).Kind, Sent(0).CorrelationId));
        Assert.Equal(PingStatus.Declined, Get<IPingStore>().All()[0].Status);
    }

    [Fact]
    public async Task LocationReplyUpdatesItsPingAndAnUnknownIdChangesNothing()
    {
        Start();
        // SendAsync can give null (see the free limit test); here it must not.
        var ping = (await Get<PingSender>().SendAsync(Ann, "Ann"))!;
        // A reply whose id matches no ping leaves the pending ping as it was.
        await Sms(SmsProtocol.BuildLocationReply(59.95, 10.75, "zz99"));
        Assert.Equal(PingStatus.Pending, ping.Status);

        // Distance and bearing are taken from this position: 59.90 to 59.95 at the same longitude
        // is 0.05° of latitude, about 5560 m due north.
        Host.Fix = new Location(59.90, 10.75);
        Host.Places.Add(new HostPlace(60.39, 5.32, "Bergen", "Vestland", "Norway", "Torgallmenningen 1, Bergen"));
        // The nearest place names the ping, so Oslo wins over Bergen; its state "Oslo" equals the
        // city and is expected as null.
        Host.Places.Add(new HostPlace(59.949, 10.756, "Oslo", "Oslo", "Norway", "Ullevålsveien 1, Oslo"));
        var fix = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        await Sms(SmsProtocol.BuildLocationReply(59.95, 10.75, ping.CorrelationId, fix));
        Assert.Equal((PingStatus.Located, 59.95, fix), (ping.Status, ping.Latitude!.Value, ping.GpsFixTakenAtUtc!.Value));
        Assert.InRange(ping.DistanceMeters!.Value, 5500, 5600);
        Assert.InRange(ping.BearingDegrees!.Value, 0, 0.01);
        Assert.NotNull(ping.ResultReceivedAt);
        Assert.Equal(("Oslo", null, "Norway"), (ping.City, ping.State, ping.Country));
        Assert.Equal("Ann replied with location", Assert.Single(Host.Notifications).Title);
    }

    [Fact]
    public async Task DenialMarksThePingDenied()
    {
        Start();
        var ping = (await Get<PingSender>().SendAsync(Ann, "Ann"))!;
        await Sms(SmsProtocol.BuildDenyReply(ping.CorrelationId));
        Assert.Equal(PingStatus.Denied, ping.Status);
        Assert.Equal("Ann declined to share", Assert.Single(Host.Notifications).Title);
    }

    [Fact]
    public async Task SosIsAnsweredThroughMuteAlarmsAndIsAcknowledgedWithTheSecondsOnceStopped()
    {
        Start();
        Host.Fix = new Location(59.9, 10.7);
        // The alarm duration in the acknowledgement is only checked to lie between 1 and 60 s.
        Host.AlertDelay = TimeSpan.FromSeconds(1.2);
        // The SOS is answered with a location at once despite the mute and the ask-each-time rule.
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.AskEachTime);
        Get<ISettingsStore>().EnableMute(null);

        await Sms(SmsProtocol.BuildSosRequest("Ann", "sos1"));
        Assert.Equal((Kind.Location, "sos1"), (Sent(0).Kind, Sent(0).CorrelationId));
        Assert.True(Host.Ringing);
        await Until(() => Host.Prompts.Any(p => p.StartsWith("🚨 SOS from Ann")));
        // The second SMS, the acknowledgement, goes out only once the alarm has stopped.
        await Until(() => Host.SentSms.Count == 2);
        Assert.False(Host.Ringing);
        Assert.Equal((Kind.SosAck, "sos1"), (Sent(1).Kind, Sent(1).CorrelationId));
        Assert.InRange(Sent(1).AlarmDurationSeconds!.Value, 1, 60);

        // A further SOS after the first neither rings nor sends anything.
        await Sms(SmsProtocol.BuildSosRequest("Ann", "sos2"));
        Assert.False(Host.Ringing);
        Assert.Equal(2, Host.SentSms.Count);
    }

    [Fact]
    public async Task SosThatWakesTheClosedAppIsOfferedItsStopOnceWhenTheAppOpens()
    {
        // The app starts without its window, so the alarm rings but no prompt can be shown yet.
        Start(open: false);
        Host.Fix = new Location(59.9, 10.7);
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.AskEachTime);
        await Sms(SmsProtocol.BuildSosRequest("Ann", "sos1"));
        Assert.True(Host.Ringing);
        Assert.Empty(Host.Prompts);

        // Opening the window shows the stop prompt exactly once, and the acknowledgement follows.
        Host.Open<MainActivity>();
        await Until(() => Host.SentSms.Count == 2);
        Assert.Equal((Kind.SosAck, "sos1"), (Sent(1).Kind, Sent(1).CorrelationId));
        Assert.Single(Host.Prompts, p => p.StartsWith("🚨 SOS from Ann"));
    }

    [Fact]
    public async Task SosFromAStrangerIsAnOrdinaryRequest()
    {
        Start();
        Host.Fix = new Location(59.9, 10.7);
        // A number with no rule gets no alarm and no reply; the SOS only waits as a request.
        await Sms(SmsProtocol.BuildSosRequest("Eve", "sos1"), "+4799999999");
        Assert.False(Host.Ringing);
        Assert.Empty(Host.SentSms);
        Assert.True(Assert.Single(Get<IPingStore>().All()).IsIncomingPending);
    }

    [Fact]
    public async Task SosAcknowledgementIsNotified()
    {
        Start();
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.Family);
        await Sms(SmsProtocol.BuildSosAck("sos1", 42));
        // The seconds from the acknowledgement appear in the text, 42 as "42s".
        Assert.Equal(("🚨 Ann heard your SOS", "They stopped the alarm — alarm rang for 42s."),
            (Host.Notifications[0].Title, Host.Notifications[0].Text));
    }

    [Fact]
    public async Task AutoPingAlarmAsksAndReschedulesAndThreeFailuresSwitchItOff()
    {
        Start();
        var policy = Get<IPolicyStore>();
        policy.SetTrust(Ann, "Ann", ContactPolicy.Family);
        var contactPage = Get<ContactPolicyViewModel>();
        // Passes the number the way Shell navigation would.
        contactPage.ApplyQueryAttributes(new Dictionary<string, object> { ["number"] = Ann });
        contactPage.SetAutoPing60Command.Execute(null);
        Assert.Single(Host.Alarms);

        // Each firing sends a request and schedules the next alarm, so one alarm stays.
        await Host.FireAlarmsAsync();
        Assert.Equal(Kind.Request, Sent(0).Kind);
        Assert.Single(Host.Alarms);

        // Without SEND_SMS every firing fails; three failures set the interval to 0, cancel the
        // alarm and leave three Failed pings.
        Host.Granted.Remove("android.permission.SEND_SMS");
        for (int i = 0; i < 3; i++) await Host.FireAlarmsAsync();
        Assert.Equal(0, policy.TrustedContacts[0].AutoPingIntervalMinutes);
        Assert.Empty(Host.Alarms);
        Assert.Equal(3, Get<IPingStore>().All().Count(p => p.Status == PingStatus.Failed));
    }

    [Fact]
    public async Task ScheduledPingIsSentWhenItsAlarmFires()
    {
        Start();
        // Nothing is sent until the 30-minute alarm fires.
        var ping = (await Get<PingSender>().ScheduleAsync(Ann, "Ann", 30))!;
        Assert.Empty(Host.SentSms);
        await Host.FireAlarmsAsync();
        Assert.Equal((Kind.Request, ping.CorrelationId), (Sent(0).Kind, Sent(0).CorrelationId));
        var stored = Get<IPingStore>().All().Single();
        // Once sent, the ping is an ordinary pending one with no scheduled time.
        Assert.Equal((PingStatus.Pending, (DateTime?)null), (stored.Status, stored.ScheduledForUtc));
    }

    [Fact]
    public async Task TappingANotificationSwitchesTheHomeTab()
    {
        Start();
        await Sms(SmsProtocol.BuildRequest("Ann", "ab12"));
        Host.Tap(Assert.Single(Host.Notifications));
        Assert.Equal(HomeTab.Received, Get<HomeViewModel>().ActiveTab);
    }
}
