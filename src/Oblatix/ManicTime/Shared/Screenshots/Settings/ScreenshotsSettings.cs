/*
 * Reads and writes the screenshot settings as one object under the "screenshots" key, or sets only
 * the enabled flag.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Whether clients take screenshots, how many days the server keeps them and in which folder (null:
/// the default one).
/// </summary>
public class ScreenshotsSettings
{
    public ScreenshotsSettings(bool enabled, string? dir, int? keepDays, int? daysLimitValue, bool showInGui)
    {
        Enabled = enabled;
        Dir = dir;
        // KeepDays falls back to daysLimitValue when keepDays is null: (null, 30) gives 30, while
        // (7, 30) gives 7.
        KeepDays = keepDays ?? daysLimitValue;
        ShowInGui = showInGui;
    }

    public bool Enabled { get; }

    public string? Dir { get; }

    public int? KeepDays { get; }

    public bool ShowInGui { get; }
}

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings)
    {
        // With nothing stored, the defaults are: disabled, the default folder, no day limit, and
        // shown in the GUI.
        return settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, true);
    }

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings)
    {
        updater.Set(Key, screenshotsSettings);
    }

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
    {
        // This writes the key "screenshots.enabled" rather than the whole object.
        updater.Set(Key + ".enabled", enabled);
    }
}
