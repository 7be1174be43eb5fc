namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// Screenshot storage provider used when the settings name none.
    /// </summary>
    public static string DefaultProviderName { get; set; } = "";
}
