using System.Globalization;
using Galrarel.Shared.Services;
using Xunit;

namespace Galrarel.Tests;

public class SharedTests
{
    [Fact]
    public void Smoke()
    {
        Loc.UseCatalog(new() { ["a"] = new[] { "A", "あ" } });
        Loc.Apply("ja");
        Assert.Equal("あ", Loc.T("a"));
    }
}
