/*
 * Reads the provider's current time as a UTC DateTime value.
 */
namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider) => timeProvider.GetUtcNow().UtcDateTime;
}
