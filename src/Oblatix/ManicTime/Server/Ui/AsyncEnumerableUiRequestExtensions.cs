using System.Text;
using System.Text.Json;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    static readonly byte[] NewLine = Encoding.UTF8.GetBytes("\n");

    /// <summary>
    /// Writes each item as one JSON line ending in "\n" and flushes, so a reader receives every
    /// item as soon as it is produced. Cancellation takes effect between items.
    /// </summary>
    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach(var item in items.WithCancellation(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None); // Note that we cannot cancel item completion. If we want to cancel, we need to serialize or parse without streams.
            await stream.WriteAsync(NewLine, CancellationToken.None);
            await stream.FlushAsync(cancellationToken);
        }
    }
}
