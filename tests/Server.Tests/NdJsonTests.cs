using System.Text;
using Oblatix.ManicTime.Server.Ui;

namespace Server.Tests;

public class NdJsonTests
{
    [Fact]
    public async Task EachItemIsOneCompactJsonLine()
    {
        using var stream = new MemoryStream();
        // Each item is written without indentation and followed by '\n', the last one included.
        await new[] { new[] { 1, 2 }, new[] { 3 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);
        Assert.Equal("[1,2]\n[3]\n", Encoding.UTF8.GetString(stream.ToArray()));
    }
}
