using LorviTix;
using Xunit;

namespace LorviTix.Tests;

public partial class ReviewFixTests
{
    [Fact]
    public async Task UpdateCheckTreatsAManifestWithWrongValueTypesAsNoOffer()
    {
        // A number where a string belongs must not escape the startup check as an exception.
        Assert.Null(await ViewerUpdateCheck.FindOfferAsync(_ => Task.FromResult("{\"version\":2}"), new Version(1, 0, 0)));
    }
}
