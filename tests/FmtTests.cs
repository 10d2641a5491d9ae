/*
 * Checks how Fmt renders sizes, rates and remaining times.
 */
using ObneTix.App.Models;

namespace ObneTix.Tests;

public class FmtTests
{
    [Fact]
    public void SizesRatesAndTimesReadAsTheCardsShowThem()
    {
        Assert.Equal(("512 B", "1.5 KB", "2.0 GB"), (Fmt.Size(512), Fmt.Size(1536), Fmt.Size(2L << 30)));
        Assert.Equal("1.5 MB/s", Fmt.Rate(1.5 * 1024 * 1024));
        // 205 s gives 03:25, 3723 s (1 h 2 min 3 s) gives 1:02:03, and zero gives --:--.
        Assert.Equal(("03:25", "1:02:03", "--:--"), (Fmt.Eta(TimeSpan.FromSeconds(205)), Fmt.Eta(TimeSpan.FromSeconds(3723)), Fmt.Eta(TimeSpan.Zero)));
    }
}
