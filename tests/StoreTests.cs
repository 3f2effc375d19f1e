using JallaTec.Models;
using JallaTec.Services;
using Xunit;

namespace JallaTec.Tests;

public class PolicyStoreTests : TestState
{
    private readonly PolicyStore _store = new(new SettingsStore());

    [Fact]
    public void NumbersMatchOnTheirLastTenDigits()
    {
        // Non-digits are dropped and only the last ten digits kept. A "00" prefix and a "+" prefix
        // therefore match the same contact.
        Assert.Equal("4712345678", PolicyStore.NormaliseNumber("+47 12-34 56 78"));
        Assert.Equal("2345678901", PolicyStore.NormaliseNumber("+1 (234) 567-8901"));
        _store.SetTrust("+47 12345678", "Ann", ContactPolicy.Family);
        Assert.Equal(ContactPolicy.Family, _store.PolicyFor("004712345678"));
        // Numbers with no trusted entry fall back to AskEachTime.
        Assert.Equal(ContactPolicy.AskEachTime, _store.PolicyFor("+4799999999"));
    }

    [Fact]
    public void ExpiredTimedAllowIsSweptBackToAskEachTime()
    {
        // The expiry is already a minute in the past when the policy is read.
        _store.SetTrustWithDuration("+4712345678", "Ann", ContactPolicy.AlwaysAllow, DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal(ContactPolicy.AskEachTime, _store.PolicyFor("+4712345678"));
        // Reading the policy also clears the stale expiry on the stored contact.
        Assert.Null(_store.TrustedContacts[0].AllowUntilUtc);
    }

    /// <summary>
    /// Values snap to fixed steps: negatives give 0, 7 rises to 10, 90 drops to 60, and 50000 caps
    /// at 21600.
    /// </summary>
    [Theory]
    [InlineData(-5, 0)]
    [InlineData(7, 10)]
    [InlineData(90, 60)]
    [InlineData(300, 240)]
    [InlineData(2000, 1440)]
    [InlineData(9000, 10080)]
    [InlineData(50000, 21600)]
    public void AutoPingIntervalSnapsToAStep(int minutes, int expected)
    {
        _store.SetTrust("+4712345678", "Ann", ContactPolicy.AlwaysAllow);
        _store.SetAutoPingInterval("+4712345678", minutes);
        Assert.Equal(expected, _store.TrustedContacts[0].AutoPingIntervalMinutes);
    }

    [Fact]
    public void ThreeFailedAutoPingsInARowSwitchAutoPingOff()
    {
        _store.SetTrust("+4712345678", "Ann", ContactPolicy.AlwaysAllow);
        _store.SetAutoPingInterval("+4712345678", 60);
        _store.RecordAutoPingResult("+4712345678", false);
        _store.RecordAutoPingResult("+4712345678", false);
        // This success breaks the run, so only the failures after it count toward the three.
        _store.RecordAutoPingResult("+4712345678", true);
        _store.RecordAutoPingResult("+4712345678", false);
        _store.RecordAutoPingResult("+4712345678", false);
        Assert.Equal(60, _store.TrustedContacts[0].AutoPingIntervalMinutes);
        _store.RecordAutoPingResult("+4712345678", false);
        Assert.Equal(0, _store.TrustedContacts[0].AutoPingIntervalMinutes);
    }

    [Fact]
    public void SosIsThrottledForFiveMinutesAfterAReply()
    {
        _store.SetTrust("+4712345678", "Ann", ContactPolicy.Family);
        Assert.False(_store.IsSosThrottled("+4712345678"));
        _store.RecordSosSent("+4712345678");
        Assert.True(_store.IsSosThrottled("+4712345678"));
        // Backdating past the five-minute window avoids waiting in real time.
        _store.TrustedContacts[0].LastSosSentAtUtc = DateTime.UtcNow.AddMinutes(-6);
        Assert.False(_store.IsSosThrottled("+4712345678"));
    }
}

public class PingStoreTests : TestState
{
    private readonly SettingsStore _settings = new();

    [Fact]
    public void HistoryIsTrimmedToTheLimitKeepingTheNewest()
    {
        var store = new PingStore(_settings);
        // Each ping is a minute older than the last, so "0" is the newest.
        for (int i = 0; i < 25; i++)
            store.Save(new PingEvent { Direction = PingDirection.Sent, When = DateTime.UtcNow.AddMinutes(-i), PeerNumber = $"{i}" });
        var all = store.All();
        Assert.Equal(20, all.Count);
        Assert.Equal("0", all[0].PeerNumber);
        // A fresh store over the same settings sees the trimmed list, so the trim is saved.
        Assert.Equal(20, new PingStore(_settings).All().Count);
    }

    [Fact]
    public void SentTodayCountsOnlyTodaysSentPings()
    {
        var store = new PingStore(_settings);
        store.Save(new PingEvent { Direction = PingDirection.Sent });
        // Yesterday's sent ping and the received one must not be counted.
        store.Save(new PingEvent { Direction = PingDirection.Sent, When = DateTime.UtcNow.AddDays(-1) });
        store.Save(new PingEvent { Direction = PingDirection.Received });
        Assert.Equal(1, store.CountSentToday());
    }

    [Fact]
    public void DeleteManyRemovesTheGivenRowsWithOneChange()
    {
        var store = new PingStore(_settings);
        var rows = Enumerable.Range(0, 3).Select(_ => new PingEvent()).ToList();
        rows.ForEach(store.Save);
        int changes = 0;
        // Subscribing after the saves counts only the notifications raised by the delete.
        store.Changed += (_, _) => changes++;
        store.DeleteMany(new[] { rows[0].Id, rows[2].Id });
        Assert.Equal(rows[1].Id, Assert.Single(store.All()).Id);
        Assert.Equal(1, changes);
    }
}

public class SettingsStoreTests : TestState
{
    [Fact]
    public void MuteHoldsUntilItsExpiryOrForeverWithoutOne()
    {
        var s = new SettingsStore();
        // A null duration mutes with no end time.
        s.EnableMute(null);
        Assert.True(s.IsCurrentlyMuted);
        s.EnableMute(TimeSpan.FromHours(1));
        Assert.True(s.IsCurrentlyMuted);
        // Once past expiry, the mute reads as off and the enabled flag is cleared too.
        s.PrivacyMuteUntil = DateTime.UtcNow.AddSeconds(-1);
        Assert.False(s.IsCurrentlyMuted);
        Assert.False(s.PrivacyMuteEnabled);
    }
}
