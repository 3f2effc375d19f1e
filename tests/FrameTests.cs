using System.Globalization;
using JallaTec.Converters;
using JallaTec.Models;
using JallaTec.Services;
using Microsoft.Maui.Graphics;
using StandIn;
using Xunit;

namespace JallaTec.Tests;

public class ConverterTests
{
    private static object? Convert(Microsoft.Maui.Controls.IValueConverter c, object? value, object? parameter = null)
        => c.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture);

    [Fact]
    public void BoolTextAndCountConverters()
    {
        Assert.Equal(false, Convert(new InvertedBoolConverter(), true));
        Assert.Equal(true, Convert(new InvertedBoolConverter(), null));
        Assert.Equal(true, Convert(new StringNotEmptyConverter(), "x"));
        Assert.Equal(false, Convert(new StringNotEmptyConverter(), " "));
        Assert.Equal(true, Convert(new ZeroToBoolConverter(), 0));
        Assert.Equal(false, Convert(new ZeroToBoolConverter(), 3));
        Assert.Equal(true, Convert(new NotZeroToBoolConverter(), 3));
        Assert.Equal(false, Convert(new NotZeroToBoolConverter(), null));
    }

    [Fact]
    public void PillsAndTabsLightUpForTheActiveOne()
    {
        var active = Convert(new ActivePillBgConverter(), "Sent", "Sent");
        Assert.Equal(active, Convert(new ActivePillBgConverter(), true));
        Assert.NotEqual(active, Convert(new ActivePillBgConverter(), "Received", "Sent"));
        Assert.NotEqual(Convert(new TabTextColorConverter(), "Contacts", "Contacts"), Convert(new TabTextColorConverter(), "Sent", "Contacts"));
        Assert.NotEqual(Convert(new ActivePillFgConverter(), true), Convert(new ActivePillFgConverter(), false));
        Assert.NotEqual(Convert(new ActivePillStrokeConverter(), true), Convert(new ActivePillStrokeConverter(), false));
    }

    [Fact]
    public void FreshnessFadesWithTheAgeOfTheLocation()
    {
        var c = new FreshnessBgConverter();
        var fresh = Convert(c, DateTime.UtcNow.AddMinutes(-5));
        var recent = Convert(c, DateTime.UtcNow.AddMinutes(-30));
        var stale = Convert(c, DateTime.UtcNow.AddHours(-3));
        Assert.Equal(3, new[] { fresh, recent, stale }.Distinct().Count());
        Assert.Equal(stale, Convert(c, null));
    }

    [Fact]
    public void RowAndPolicyConverters()
    {
        Assert.Equal(Colors.White, Convert(new SelectedRowBgConverter(), false));
        Assert.NotEqual(Colors.White, Convert(new SelectedRowBgConverter(), true));
        Assert.NotEqual(Colors.White, Convert(new NewArrivalBgConverter(), true));
        foreach (var family in new Microsoft.Maui.Controls.IValueConverter[] { new FamilyPillBgConverter(), new FamilyPillTitleFgConverter(), new FamilyPillBodyFgConverter() })
            Assert.NotEqual(Convert(family, ContactPolicy.Family), Convert(family, ContactPolicy.AlwaysAllow));
        Assert.Equal(new object?[] { "⌛", "⭐", "🚨", "🔕" },
            Enum.GetValues<ContactPolicy>().Select(p => Convert(new ContactPolicyIconConverter(), p)));
    }
}

public class LocalizationTests : TestState
{
    [Fact]
    public async Task SwitchingLanguageChangesTheText()
    {
        var loc = new LocalizationService();
        var changed = new List<string?>();
        loc.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await loc.SetLanguageAsync("en");
        Assert.Equal("Connect", loc["Connect"]);
        await loc.SetLanguageAsync("es");
        Assert.Equal("Conectar", loc["Connect"]);
        Assert.Equal("es", new LocalizationService().CurrentLanguage);
        // MAUI re-reads a {i18n:Translate} binding ("[Key]") only on "Item", "Item[Key]" or no name.
        Assert.Contains(changed, name => name is "Item" or "" or null);
    }

    [Fact]
    public async Task MissingKeyFallsBackToEnglishThenToTheKey()
    {
        var spanish = Path.Combine(AppContext.BaseDirectory, "Raw", "i18n", "es.json");
        var shipped = await File.ReadAllTextAsync(spanish);
        try
        {
            await File.WriteAllTextAsync(spanish, "{ \"Revoke\": \"Revocar\" }");
            var loc = new LocalizationService();
            await loc.SetLanguageAsync("es");
            Assert.Equal("Revocar", loc["Revoke"]);
            Assert.Equal("Connect", loc["Connect"]);
            Assert.Equal("No_Such_Key", loc["No_Such_Key"]);
        }
        finally { await File.WriteAllTextAsync(spanish, shipped); }
    }
}

public class LicenseTests : TestState
{
    [Fact]
    public async Task StandInServerRefusesActivationAndTheAppStaysUnlicensed()
    {
        using var server = new LicenseServer();
        Microsoft.Maui.Storage.Preferences.Set(LicenseService.KeyServer, server.Address);
        var settings = new SettingsStore { IsTestProEnabled = true };
        var license = new LicenseService(settings);

        var result = await license.ActivateAsync("ZL-1234-5678");

        Assert.False(result.Success);
        Assert.Equal("This licence key is not valid.", result.Message);
        Assert.False(license.IsLicensed);
        Assert.False(settings.IsPro);
        Assert.Null(license.LicenseKey);
        Assert.Contains("ZL-1234-5678", Assert.Single(server.Requests));
        Assert.Contains(license.DeviceId, server.Requests[0]);
    }

    [Fact]
    public async Task EmptyKeyIsRefusedBeforeAnyCall()
    {
        using var server = new LicenseServer();
        Microsoft.Maui.Storage.Preferences.Set(LicenseService.KeyServer, server.Address);
        var result = await new LicenseService(new SettingsStore()).ActivateAsync("  ");
        Assert.False(result.Success);
        Assert.Empty(server.Requests);
    }
}
