/*
 * Writes an async sequence to a stream as newline-delimited JSON. Each item is serialized as the
 * declared type T with the shared non-indented UI options, then followed by a newline and a flush,
 * so readers receive each item as soon as it is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    public static async Task WriteToNdJsonStreamAsync<T>(
        this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented);
            await stream.WriteAsync(NewLine, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
    }

    private static readonly byte[] NewLine = "\n"u8.ToArray();
}
