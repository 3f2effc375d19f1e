using System.Globalization;
using JallaTec.Converters;
using JallaTec.Services;
using Xunit;

namespace JallaTec.Tests;

public class ConverterTests
{
    private static object? Convert(Microsoft.Maui.Controls.IValueConverter c, object? value, object? parameter = null)
        => c.Convert(value, typeof(object), parameter, CultureInfo.InvariantCulture);

    [Fact]
    public void InvertedBoolTreatsNullAsFalse()
    {
        // Null is inverted as if it were false.
        Assert.Equal(false, Convert(new InvertedBoolConverter(), true));
        Assert.Equal(true, Convert(new InvertedBoolConverter(), null));
    }

    [Fact]
    public void PillsAndTabsLightUpForTheActiveOne()
    {
        // A pill is active when its value equals the parameter or when the value is true.
        var active = Convert(new ActivePillBgConverter(), "Sent", "Sent");
        Assert.Equal(active, Convert(new ActivePillBgConverter(), true));
        Assert.NotEqual(active, Convert(new ActivePillBgConverter(), "Received", "Sent"));
        Assert.NotEqual(Convert(new TabTextColorConverter(), "Contacts", "Contacts"), Convert(new TabTextColorConverter(), "Sent", "Contacts"));
        Assert.NotEqual(Convert(new ActivePillFgConverter(), true), Convert(new ActivePillFgConverter(), false));
        Assert.NotEqual(Convert(new ActivePillStrokeConverter(), true), Convert(new ActivePillStrokeConverter(), false));
    }
}

public class LocalizationTests : TestState
{
    [Fact]
    public async Task MissingKeyFallsBackToEnglishThenToTheKey()
    {
        // The shipped Spanish file is replaced by one key and restored in finally, so later tests
        // read the real file.
        var spanish = Path.Combine(AppContext.BaseDirectory, "Raw", "i18n", "es.json");
        var shipped = await File.ReadAllTextAsync(spanish);
        try
        {
            await File.WriteAllTextAsync(spanish, "{ \"Revoke\": \"Revocar\" }");
            var loc = new LocalizationService();
            await loc.SetLanguageAsync("es");
            Assert.Equal("Revocar", loc["Revoke"]);
            // A key missing in Spanish falls back to English.
            Assert.Equal("Connect", loc["Connect"]);
            // A key missing everywhere gives the key itself.
            Assert.Equal("No_Such_Key", loc["No_Such_Key"]);
        }
        finally { await File.WriteAllTextAsync(spanish, shipped); }
    }
}
