using JallaTec.Models;
using JallaTec.Pages;
using JallaTec.Services;
using JallaTec.ViewModels;
using StandIn;
using Xunit;

namespace JallaTec.Tests;

public class PageTests : AppTest
{
    private const string Ann = "+4712345678";

    [Fact]
    public async Task FirstStartRunsOnboardingAndStoresTheName()
    {
        Start(onboarded: false);
        await Until(() => Current is OnboardingPage);
        var vm = Vm<OnboardingViewModel>();
        // The second step requests these four permissions in this order.
        await vm.NextCommand.ExecuteAsync(null);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "LocationWhenInUse", "Sms", "ContactsRead", "PostNotifications" }, Host.PermissionRequests);
        // The name is trimmed, " Ann " is stored as "Ann".
        vm.MyName = " Ann ";
        await vm.NextCommand.ExecuteAsync(null);
        Assert.True(vm.IsStep3);
        await vm.FinishCommand.ExecuteAsync(null);
        Assert.IsType<HomePage>(Current);
        Assert.Equal(("Ann", true), (Get<ISettingsStore>().MyDisplayName, Get<ISettingsStore>().OnboardingCompleted));
    }

    [Fact]
    public async Task StoredErrorOpensDiagnosticsOnceAndGoHomeReturns()
    {
        // Stored before Start so the app finds the error at launch and opens diagnostics first.
        Microsoft.Maui.Storage.Preferences.Set("klocator.lastError", "Boom");
        Start(onboarded: false);
        await Until(() => Current is DiagnosticsPage);
        // Onboarding is not completed, so going home leads to onboarding.
        Raise(Current, "OnGoHome");
        await Until(() => Current is OnboardingPage);
    }

    [Fact]
    public async Task SettingsChangeTheDefaultRuleAndClearHistory()
    {
        Start();
        Get<IPingStore>().Save(new PingEvent());
        var vm = await Open<SettingsViewModel>("SettingsPage");
        vm.SetPolicyDenyCommand.Execute(null);
        vm.SetAccuracySaverCommand.Execute(null);
        Assert.Equal((ContactPolicy.Block, LocationAccuracy.BatterySaver), (Get<ISettingsStore>().DefaultIncomingPolicy, Get<ISettingsStore>().Accuracy));
        Assert.Equal(("🔕 Always deny", "🔋 Battery saver"), (vm.DefaultPolicyLabel, vm.AccuracyLabel));
        // With no answer queued the history is kept.
        await vm.ClearHistoryCommand.ExecuteAsync(null);
        Assert.Single(Get<IPingStore>().All());
        Host.Answers.Enqueue("Delete");
        await vm.ClearHistoryCommand.ExecuteAsync(null);
        Assert.Empty(Get<IPingStore>().All());
    }

    [Fact]
    public async Task ChoosingALanguageSwitchesTheTextAndGoesBack()
    {
        Start();
        await Open<SettingsViewModel>("SettingsPage");
        var vm = await Open<LanguagePickerViewModel>("LanguagePickerPage");
        var raised = new List<string?>();
        // Subscribed only after both pages are open, so only the change of language is recorded.
        Get<ILocalizationService>().PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await vm.ChooseCommand.ExecuteAsync(vm.Languages.Single(l => l.EnglishName == "Spanish"));
        Assert.Equal("Conectar", Get<ILocalizationService>()["Connect"]);
        // MAUI re-reads a {i18n:Translate} binding ("[Key]") only on "Item", "Item[Key]" or no name.
        Assert.Contains(raised, name => name is "Item" or "" or null);
        // Two languages are listed and only Spanish, the second, is ticked.
        Assert.Equal(new[] { "", "✓" }, vm.Languages.Select(l => l.CheckMark));
        // The settings page shows the language by its own name.
        Assert.Equal("Español", Vm<SettingsViewModel>().LanguageDisplay);
    }

    [Fact]
    public async Task LicenseActivationIsRefusedByTheStandInServer()
    {
        using var server = new LicenseServer();
        // Set before Start so the app talks to this server.
        Microsoft.Maui.Storage.Preferences.Set(LicenseService.KeyServer, server.Address);
        Start();
        Get<ISettingsStore>().IsTestProEnabled = true; // licenses nothing
        var vm = await Open<LicenseViewModel>("LicensePage");
        await vm.ActivateCommand.ExecuteAsync(null);
        // An empty key is refused locally; no request reaches the server.
        Assert.Equal("Enter a license key.", vm.ErrorMessage);
        Assert.Empty(server.Requests);
        vm.LicenseKey = "ZL-0000";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("This license key is not valid.", vm.ErrorMessage);
        Assert.True(vm.IsFree && !Get<ILicenseService>().IsLicensed && !Get<ISettingsStore>().IsPro);
        await vm.CopyDeviceIdCommand.ExecuteAsync(null);
        Assert.Equal(vm.DeviceId, Host.ClipboardText);
    }

    [Fact]
    public async Task UpgradeOpensTheLicensePage()
    {
        Start();
        var vm = await Open<UpgradeViewModel>("UpgradePage");
        await vm.UpgradeCommand.ExecuteAsync(null);
        Assert.IsType<LicensePage>(Current);
    }

    [Fact]
    public async Task ContactPageSavesANewContactAndPingsIt()
    {
        Host.Contacts.Add(new HostContact("7", "Ann", Ann));
        Start();
        var vm = await Open<ContactPolicyViewModel>("ContactPolicyPage", new() { ["number"] = Ann });
        await Until(() => vm.Contact.Name == "Ann");
        Assert.True(vm.IsNewContact);
        // Saving a new contact gives it ask-each-time.
        vm.SaveNewContactCommand.Execute(null);
        Assert.Equal(ContactPolicy.AskEachTime, Get<IPolicyStore>().PolicyFor(Ann));
        vm.SetFamilyCommand.Execute(null);
        await Until(() => vm.IsFamily);
        await vm.PingNowCommand.ExecuteAsync(null);
        var sms = Assert.Single(Host.SentSms);
        Assert.Equal(SmsProtocol.MessageKind.Request, SmsProtocol.Parse(sms.Text).Kind);
        Assert.Equal(PingStatus.Pending, Assert.Single(Get<IPingStore>().All()).Status);
    }

    [Fact]
    public async Task AutoPingIntervalSchedulesAndOffCancels()
    {
        Start();
        Get<IPolicyStore>().SetTrust(Ann, "Ann", ContactPolicy.AlwaysAllow);
        var vm = await Open<ContactPolicyViewModel>("ContactPolicyPage", new() { ["number"] = Ann });
        vm.SetAutoPing60Command.Execute(null);
        Assert.Single(Host.Alarms);
        // 60 minutes shows as "🔁 1h" with one alarm set.
        Assert.Equal("🔁 1h", vm.AutoPingShortLabel);
        vm.SetAutoPingOffCommand.Execute(null);
        Assert.Empty(Host.Alarms);
        Assert.Equal("Off", vm.AutoPingShortLabel);
    }

    [Fact]
    public async Task TimedAllowRefusesAPastTimeAndSavesAFutureOne()
    {
        Start();
        var vm = await Open<PickAllowUntilViewModel>("PickAllowUntilPage", new() { ["number"] = Ann, ["name"] = "Ann" });
        vm.SelectedDate = DateTime.Today;
        // Five minutes before now today is refused and nothing is stored.
        vm.SelectedTime = DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(5);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Choose a time in the future.", vm.StatusMessage);
        Assert.Empty(Get<IPolicyStore>().TrustedContacts);
        // The same time tomorrow is accepted as a timed allow and the page returns home.
        vm.SelectedDate = DateTime.Today.AddDays(1);
        await vm.SaveCommand.ExecuteAsync(null);
        var c = Assert.Single(Get<IPolicyStore>().TrustedContacts);
        Assert.True(c.IsAllowTimed);
        Assert.IsType<HomePage>(Current);
    }

    [Fact]
    public async Task FreeLimitStopsTheSixthPingBehindProGate()
    {
        Start();
        var sender = Get<PingSender>();
        // Five pings pass on the free plan; the sixth is refused even as SOS, with a prompt and no
        // SMS.
        for (int i = 0; i < 5; i++) Assert.NotNull(await sender.SendAsync(Ann, "Ann"));
        Assert.Null(await sender.SendAsync(Ann, "Ann", PingKind.Sos));
        Assert.Equal(5, Host.SentSms.Count);
        Assert.StartsWith("Unlimited pings needs a license", Host.Prompts.Last());
        // "See license" on the prompt opens the license page.
        Host.Answers.Enqueue("See license");
        Assert.Null(await sender.SendAsync(Ann, "Ann"));
        Assert.IsType<LicensePage>(Current);
    }

    [Fact]
    public async Task ComposeSendsNowSchedulesLaterAndRefusesNoNumber()
    {
        Start();
        var vm = await Open<ComposePingViewModel>("ComposePingPage");
        // "abc" does not count as a phone number.
        vm.Number = "abc";
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Enter a phone number.", vm.StatusMessage);
        vm.Number = Ann;
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Single(Host.SentSms);
        // A fresh page gives a fresh view model.
        vm = await Open<ComposePingViewModel>("ComposePingPage");
        (vm.Number, vm.SendLater, vm.DelayMinutes) = (Ann, true, 30);
        await vm.SendCommand.ExecuteAsync(null);
        var scheduled = Get<IPingStore>().All().Single(p => p.Status == PingStatus.Scheduled);
        Assert.NotNull(scheduled.ScheduledForUtc);
        Assert.Single(Host.Alarms);
        Assert.Single(Host.SentSms);
    }

    [Fact]
    public async Task PickContactFiltersAndHandsTheContactBack()
    {
        Host.Contacts.AddRange(new[] { new HostContact("1", "Ann", Ann), new HostContact("2", "Bob", "+4798765432") });
        Start();
        var compose = await Open<ComposePingViewModel>("ComposePingPage");
        // Without READ_CONTACTS the picker shows a message instead of contacts.
        Host.Granted.Remove("android.permission.READ_CONTACTS");
        await compose.PickContactCommand.ExecuteAsync(null);
        await Until(() => Vm<PickContactViewModel>().Message == "Allow access to your contacts to pick one.");
        Host.Granted.Add("android.permission.READ_CONTACTS");
        await Vm<PickContactViewModel>().GoBackCommand.ExecuteAsync(null);
        await compose.PickContactCommand.ExecuteAsync(null);
        var vm = Vm<PickContactViewModel>();
        await Until(() => vm.Contacts.Count == 2);
        // "bo" matches Bob only.
        vm.SearchText = "bo";
        var bob = Assert.Single(vm.Contacts);
        await vm.ChooseCommand.ExecuteAsync(bob);
        // Choosing goes back to the same compose view model.
        Assert.Same(compose, Vm<ComposePingViewModel>());
        Assert.Equal(("+4798765432", "Bob"), (compose.Number, compose.Name));
        // The name stays when only spacing differs and clears for another number.
        compose.Number = "+47 98765432";
        Assert.Equal("Bob", compose.Name);
        compose.Number = "+4798765433";
        Assert.Equal("", compose.Name);
    }

    [Fact]
    public async Task PingDetailShowsTheLocationAndDeletesAScheduledPing()
    {
        Start();
        var located = new PingEvent { PeerNumber = Ann, Direction = PingDirection.Received, Status = PingStatus.AutoApproved, Latitude = 59.9, Longitude = 10.75, AccuracyMeters = 12, DistanceMeters = 2500, BearingDegrees = 90 };
        Get<IPingStore>().Save(located);
        var vm = await Open<PingDetailViewModel>("PingDetailPage", new() { ["id"] = located.Id });
        // 2500 m shows as "2.5 km"; coordinates keep 6 decimals.
        Assert.Equal(("59.900000, 10.750000 (±12 m)", "2.5 km, bearing 90°"), (vm.CoordinatesText, vm.DistanceText));
        Assert.StartsWith("Received ", vm.TimesText);
        await vm.OpenInMapsCommand.ExecuteAsync(null);
        Assert.Equal("https://maps.google.com/?q=59.900000,10.750000", Assert.Single(Host.Opened));

        var scheduled = await Get<PingSender>().ScheduleAsync(Ann, "Ann", 10);
        vm = await Open<PingDetailViewModel>("PingDetailPage", new() { ["id"] = scheduled!.Id });
        // Deleting a scheduled ping also cancels its alarm.
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(Host.Alarms);
        Assert.DoesNotContain(Get<IPingStore>().All(), p => p.Id == scheduled.Id);
    }

    [Fact]
    public async Task BlocklistUnblocks()
    {
        Start();
        Get<IPolicyStore>().Block(Ann, "Ann");
        var vm = await Open<BlocklistViewModel>("BlocklistPage");
        vm.UnblockCommand.Execute(Assert.Single(vm.Blocked));
        Assert.True(vm.IsEmpty);
        Assert.False(Get<IPolicyStore>().IsBlocked(Ann));
    }

    [Fact]
    public async Task GroupPingAsksEachTickedContact()
    {
        Start();
        var policy = Get<IPolicyStore>();
        policy.SetTrust(Ann, "Ann", ContactPolicy.Family);
        policy.SetTrust("+4798765432", "Bob", ContactPolicy.AlwaysAllow);
        policy.SetTrust("+4711111111", "Cy", ContactPolicy.AskEachTime);
        var vm = await Open<GroupPingViewModel>("GroupPingPage");
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Tick at least one contact.", vm.StatusMessage);
        // The first two rows are Ann and Bob, so Cy gets nothing.
        vm.Rows[0].IsChecked = vm.Rows[1].IsChecked = true;
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal(new[] { Ann, "+4798765432" }, Host.SentSms.Select(s => s.To));
        Assert.Equal("Sent 2 of 2 pings.", vm.StatusMessage);
        // Without SEND_SMS every send fails and the count reports 0 of 2.
        Host.Granted.Remove("android.permission.SEND_SMS");
        await vm.SendCommand.ExecuteAsync(null);
        Assert.Equal("Sent 0 of 2 pings.", vm.StatusMessage);
    }
}
