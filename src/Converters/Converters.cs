/*
 * Value converters that turn bound values into bools, colours or icon strings for XAML bindings.
 * Most derive from OneWayConverter, whose ConvertBack throws, so they suit one-way bindings only.
 * InvertedBoolConverter implements IValueConverter directly and inverts in both directions. The
 * pill and tab colour converters share IsActive: a bool value is the answer as it stands, and any
 * other value is compared as text with the converter parameter, ignoring case. Every colour is a
 * fixed hex value, and only the freshness converter reads the clock.
 */
using System.Globalization;
using JallaTec.Models;

namespace JallaTec.Converters;

/// <summary>Base for the one-way converters below.</summary>
public abstract class OneWayConverter : IValueConverter
{
    /// <summary>
    /// Subclasses map the bound value here; the base adds no null handling, so each override
    /// decides what null yields.
    /// </summary>
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    /// <summary>
    /// Throws NotSupportedException on any write-back, so a subclass bound two-way throws when the
    /// target pushes a value.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>True when the bound value is the pill or tab named by the parameter (or a true bool).</summary>
    protected static bool IsActive(object? value, object? parameter)
        => value is bool b ? b : string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);
}

public class InvertedBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything but a boxed true, including null or a non-bool, gives true; ConvertBack uses the
    /// same rule, so the converter is its own inverse.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

public class StringNotEmptyConverter : OneWayConverter
{
    /// <summary>
    /// The as-cast makes any non-string value null, so null, non-strings and whitespace-only text
    /// all give false.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);
}

public class ZeroToBoolConverter : OneWayConverter
{
    /// <summary>
    /// Null counts as zero, and Convert.ToInt64 accepts enums, numeric strings and doubles; a
    /// double 0.4 rounds to 0 and gives true.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Convert.ToInt64(value ?? 0, CultureInfo.InvariantCulture) == 0;
}

public class NotZeroToBoolConverter : OneWayConverter
{
    /// <summary>
    /// Same null and rounding rules as ZeroToBoolConverter, with the result inverted.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Convert.ToInt64(value ?? 0, CultureInfo.InvariantCulture) != 0;
}

public class ActivePillBgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IsActive(value, parameter) ? Color.FromArgb("#512BD4") : Color.FromArgb("#FFFFFF");
}

public class ActivePillFgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IsActive(value, parameter) ? Colors.White : Color.FromArgb("#44337A");
}

public class ActivePillStrokeConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IsActive(value, parameter) ? Color.FromArgb("#512BD4") : Color.FromArgb("#DADAFF");
}

public class TabTextColorConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => IsActive(value, parameter) ? Color.FromArgb("#512BD4") : Color.FromArgb("#8A7FB3");
}

/// <summary>Green while a location is under 15 minutes old, amber under 2 hours, grey after that or never.</summary>
public class FreshnessBgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any non-DateTime value, such as a contact never located, gets the grey used for
        // stale fixes.
        if (value is not DateTime when) return Color.FromArgb("#ECEFF1");
        // ToUniversalTime treats a local or unspecified-kind time as local and leaves a UTC time
        // as it is, so the age is measured on one clock.
        var age = DateTime.UtcNow - when.ToUniversalTime();
        // Example: a fix taken 40 minutes ago is past 15 minutes but under 2 hours, so it gets
        // amber.
        return age < TimeSpan.FromMinutes(15) ? Color.FromArgb("#E8F5E9")
             : age < TimeSpan.FromHours(2) ? Color.FromArgb("#FFF8E1")
             : Color.FromArgb("#ECEFF1");
    }
}

public class SelectedRowBgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Color.FromArgb("#E3F2FD") : Colors.White;
}

public class FamilyPillBgConverter : OneWayConverter
{
    /// <summary>
    /// Only the Family policy turns the pill red; every other policy, or a non-policy value, keeps
    /// the lavender background.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ContactPolicy.Family ? Color.FromArgb("#FDECEA") : Color.FromArgb("#F4F3FF");
}

public class FamilyPillTitleFgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ContactPolicy.Family ? Color.FromArgb("#B71C1C") : Color.FromArgb("#44337A");
}

public class FamilyPillBodyFgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is ContactPolicy.Family ? Color.FromArgb("#C62828") : Color.FromArgb("#6F639F");
}

public class NewArrivalBgConverter : OneWayConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Color.FromArgb("#FFF59D") : Colors.White;
}

/// <summary>The icon that the contact filters and the policy menus show for each rule.</summary>
public class ContactPolicyIconConverter : OneWayConverter
{
    /// <summary>
    /// Any value other than the three named policies, including AskEachTime and null, gets the
    /// hourglass.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        ContactPolicy.Family => "🚨",
        ContactPolicy.AlwaysAllow => "⭐",
        ContactPolicy.Block => "🔕",
        _ => "⌛",
    };
}
