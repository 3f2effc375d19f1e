using JallaTec.Models;
using JallaTec.Pages;
using JallaTec.Services;
using JallaTec.ViewModels;
using Microsoft.Maui.Devices.Sensors;
using StandIn;
using Xunit;

namespace JallaTec.Tests;

public class HomeTests : AppTest
{
    private const string Ann = "+4712345678";

    private PingEvent Incoming()
    {
        var ping = new PingEvent { CorrelationId = "ab12", Direction = PingDirection.Received, PeerNumber = Ann, PeerName = "Ann", Status = PingStatus.Incoming };
        // Saving to the store alone makes the same instance appear in the list.
        Get<IPingStore>().Save(ping);
        return ping;
    }

    [Fact]
    public async Task HomeListsPingsAndAcceptSendsTheOwnersLocation()
    {
        Start();
        Host.Fix = new Location(59.91, 10.75) { Accuracy = 8 };
        var vm = Assert.IsType<HomeViewModel>(Assert.IsType<HomePage>(Current).BindingContext);
        var ping = Incoming();
        Assert.Same(ping, Assert.Single(vm.ReceivedPings));
        Assert.True(ping.IsIncomingPending);

        // Host.Answers supplies the choice for the next prompt; "Always allow" both replies and
        // stores the rule.
        Host.Answers.Enqueue("Always allow");
        await vm.AcceptCommand.ExecuteAsync(ping);

        var reply = SmsProtocol.Parse(Assert.Single(Host.SentSms).Text);
        Assert.Equal((SmsProtocol.MessageKind.Location, "ab12", 59.91), (reply.Kind, reply.CorrelationId, reply.Latitude));
        Assert.Equal(PingStatus.Approved, ping.Status);
        Assert.Equal(ContactPolicy.AlwaysAllow, Get<IPolicyStore>().PolicyFor(Ann));
    }

    [Fact]
    public async Task DeclineSendsTheDenialAndBlockBlocks()
    {
        Start();
        var vm = Get<HomeViewModel>();
        var ping = Incoming();
        // With no answer queued the decline is not confirmed and nothing is sent.
        await vm.DeclineCommand.ExecuteAsync(ping);
        Assert.Empty(Host.SentSms);
        // "Block" sends the denial and blocks the number.
        Host.Answers.Enqueue("Block");
        await vm.DeclineCommand.ExecuteAsync(ping);
        Assert.Equal(SmsProtocol.MessageKind.Denial, SmsProtocol.Parse(Assert.Single(Host.SentSms).Text).Kind);
        Assert.Equal(PingStatus.Declined, ping.Status);
        Assert.True(Get<IPolicyStore>().IsBlocked(Ann));
    }

    [Fact]
    public async Task AcceptWithoutAFixLeavesTheRequestWaiting()
    {
        Start();
        var ping = Incoming();
        // Host.Fix is not set, so there is no position to send and the request keeps waiting.
        Host.Answers.Enqueue("Allow once");
        await Get<HomeViewModel>().AcceptCommand.ExecuteAsync(ping);
        Assert.Empty(Host.SentSms);
        Assert.True(ping.IsIncomingPending);
    }

    [Fact]
    public void TickedRowsAreDeletedTogether()
    {
        Start();
        var vm = Get<HomeViewModel>();
        for (int i = 0; i < 3; i++) Get<IPingStore>().Save(new PingEvent { Direction = PingDirection.Sent, PeerNumber = $"{i}" });
        // Ticking any row turns on selection mode.
        vm.SentPings[0].IsSelected = vm.SentPings[2].IsSelected = true;
        Assert.True(vm.IsSelectionMode);
        // In selection mode opening a row ticks it instead.
        vm.OpenDetailCommand.Execute(vm.SentPings[1]);
        Assert.True(vm.SentPings[1].IsSelected);
        vm.SentPings[1].IsSelected = false;
        // Rows 0 and 2 go, one row stays, and selection mode ends.
        vm.DeleteSelectedCommand.Execute(null);
        Assert.Single(vm.SentPings);
        Assert.False(vm.IsSelectionMode);
    }

    [Fact]
    public void ContactFiltersShowOnlyTheirRule()
    {
        Start();
        var policy = Get<IPolicyStore>();
        policy.SetTrust("+4711111111", "Fam", ContactPolicy.Family);
        policy.SetTrust("+4722222222", "All", ContactPolicy.AlwaysAllow);
        policy.SetTrust("+4733333333", "Ask", ContactPolicy.AskEachTime);
        policy.SetTrust("+4744444444", "Deny", ContactPolicy.Block);
        // The recurring filter shows contacts with an auto-ping interval, whatever their rule.
        policy.SetAutoPingInterval("+4733333333", 60);
        var vm = Get<HomeViewModel>();
        string Names() => string.Join(",", vm.FilteredContacts.Select(c => c.Name));
        vm.FilterContactsFamilyCommand.Execute(null); Assert.Equal("Fam", Names());
        vm.FilterContactsAllowCommand.Execute(null); Assert.Equal("All", Names());
        vm.FilterContactsAskCommand.Execute(null); Assert.Equal("Ask", Names());
        vm.FilterContactsDenyCommand.Execute(null); Assert.Equal("Deny", Names());
        vm.FilterContactsRecurringCommand.Execute(null); Assert.Equal("Ask", Names());
        vm.FilterContactsAllCommand.Execute(null); Assert.Equal(4, vm.FilteredContacts.Count);
        // With its only contact removed, the Family filter is empty.
        policy.RemoveTrust("+4711111111");
        vm.FilterContactsFamilyCommand.Execute(null);
        Assert.True(vm.HasNoContacts);
    }

    [Fact]
    public async Task MoreMenuPausesAutoReplySharesTheAppAndOpensSettings()
    {
        Start();
        var page = Assert.IsType<HomePage>(Current);
        // The answer must be queued before the menu opens; the mute is applied before Raise
        // returns.
        Host.Answers.Enqueue("🔕  Pause Auto-Reply");
        Raise(page, "OnMoreMenuClicked");
        Assert.True(Get<ISettingsStore>().IsCurrentlyMuted);
        Host.Answers.Enqueue("📤  Share this App");
        Raise(page, "OnMoreMenuClicked");
        // Sharing completes in the background, so the test polls for the opened file.
        await Until(() => Host.Opened.Any(o => o.Contains("content://com.kaizenapps.locator.shareprovider/cache/zalrevio_locator_share.jpg")));
                Host.Answers.Enqueue("⚙️  Settings");
        Raise(page, "OnMoreMenuClicked");
        await Until(() => Current is SettingsPage);
    }

    [Fact]
    public async Task ConnectMenuRefusesAnEmptyNumberOpensANewOneAndRevokesOrDisconnectsAKnownOne()
    {
        Start();
        var page = Assert.IsType<HomePage>(Current);
        var entry = Named<Entry>(page, "ConnectMenuPhoneEntry");
        Raise(page, "OnConnectMenuValidateClicked");
        Assert.Equal("Connect: Enter a phone number", Host.Prompts.Last());

        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.Family);
        entry.Text = Ann;
        // Revoke returns a known contact to ask-each-time without removing it.
        Raise(page, "OnConnectMenuValidateClicked");
        Raise(page, "OnConnectMenuRevokeClicked");
        Assert.Equal(ContactPolicy.AskEachTime, Get<IPolicyStore>().PolicyFor(Ann));
        // Disconnecting a contact with auto-pings also cancels its alarm.
        Get<IPolicyStore>().SetAutoPingInterval(Ann, 60);
        Get<IAutoPingScheduler>().Schedule(Ann, 60);
        // Disconnect removes the contact and cancels its alarm.
        Raise(page, "OnConnectMenuDisconnectClicked");
        Assert.False(Get<IPolicyStore>().IsTrusted(Ann));
        Assert.Empty(Host.Alarms);

        entry.Text = "+4799999999";
        // An unknown number opens the contact page as a new contact.
        Raise(page, "OnConnectMenuValidateClicked");
        await Until(() => Current is ContactPolicyPage);
        await Until(() => Vm<ContactPolicyViewModel>().IsNewContact);
    }

    [Fact]
    public void ConnectedCardShowsTheContactsThatShareAutomatically()
    {
        Start();
        var page = Assert.IsType<HomePage>(Current);
        // With no one connected yet, the card still offers its + to connect the first contact.
        Assert.True(Named<Border>(page, "ConnectedChildCard").IsVisible && Named<Grid>(page, "ChildIdentityRow").IsVisible);
        Assert.Equal("", Named<Label>(page, "ConnectedChildName").Text);
        // Only the Family contact appears; the ask-each-time one is left out.
        Get<IPolicyStore>().SetTrust("+4733333333", "Cy", ContactPolicy.AskEachTime);
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.Family);
        Get<IPolicyStore>().SetAutoPingInterval(Ann, 60);
        // A result received 12 minutes ago shows as "12 minutes ago".
        Get<IPingStore>().Save(new PingEvent { PeerNumber = Ann, Latitude = 1, Longitude = 2, ResultReceivedAt = DateTime.UtcNow.AddMinutes(-12) });
        Assert.Single(Named<StackLayout>(page, "ConnectedChildPill").Children);
        Assert.Equal(("Ann", "12 minutes ago"), (Named<Label>(page, "ConnectedChildName").Text, Named<Label>(page, "ConnectedChildMinutes").Text));
        // The badge shows because Ann has an auto-ping interval.
        Assert.True(Named<Border>(page, "ChildRecurringBadge").IsVisible);
    }

    [Fact]
    public async Task LocateButtonShowsTheOwnersFixOnTheMap()
    {
        Start();
        var page = Assert.IsType<HomePage>(Current);
        Raise(page, "OnFetchLocationClicked");
        // With no position the status text shows and the coordinates stay hidden.
        await Until(() => Named<Label>(page, "StatusLabel").Text == "No location fix yet. Check that location is on and allowed.");
        Assert.False(Named<StackLayout>(page, "CoordsPanel").IsVisible);

        Host.Fix = new Location(59.913868, 10.752245) { Accuracy = 7 };
        Raise(page, "OnFetchLocationClicked");
        await Until(() => Named<StackLayout>(page, "CoordsPanel").IsVisible);
        // The label rounds to 5 decimals while the map URL keeps all 6.
        Assert.Equal("59.91387, 10.75225 (±7 m)", Named<Label>(page, "CoordsLabel").Text);
        Assert.Contains("marker=59.913868,10.752245", Assert.IsType<UrlWebViewSource>(Named<WebView>(page, "Map").Source).Url);
    }
}
