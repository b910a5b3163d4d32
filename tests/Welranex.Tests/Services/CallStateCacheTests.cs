using Welranex.Mobile.Services;

namespace Welranex.Tests.Services;

public class CallStateCacheTests
{
    private readonly CallStateCache _cache = new();
    private int _changed;

    /// <summary>
    /// Counts every Changed event.
    /// </summary>
    public CallStateCacheTests() => _cache.Changed += () => _changed++;

    private void Apply(string ext, string state) => _cache.Apply(new CallStateEvent { Extension = ext, State = state });

    private static PresenceCallEntry E(string ext, string state) => new() { Extension = ext, State = state };

    [Fact]
    public void ApplyStoresNormalizedStateAndRaisesOnlyOnChange()
    {
        // State is trimmed and lower-cased, and the same state again raises nothing.
        Apply("100", " Ringing ");
        Apply("100", "RINGING");
        Assert.Equal(("ringing", 1), (_cache.GetState("100"), _changed));
        Apply("100", "talking");
        Assert.Equal(("talking", 2), (_cache.GetState("100"), _changed));
    }

    [Theory]
    [InlineData(" IDLE ")]
    [InlineData("")]
    public void ApplyAtRestRemovesAndRaisesOnlyIfCached(string atRest)
    {
        Apply("100", "ringing");
        Apply("100", atRest);
        Apply("100", atRest);
        Assert.Equal((null, 2), (_cache.GetState("100"), _changed));
    }

    [Fact]
    public void ApplyIgnoresEmptyExtension()
    {
        // An empty extension is ignored outright.
        Apply("", "ringing");
        Assert.Equal((null, 0), (_cache.GetState(""), _changed));
    }

    [Fact]
    public void BaselineReplacesWholesaleAndLastLiveDuplicateWins()
    {
        Apply("100", "ringing");
        // The cache is replaced. For extension 200 the last live state wins over a later idle.
        // Idle and empty-extension entries are dropped.
        _cache.Baseline([E("200", "ringing"), E("200", "Talking"), E("200", "idle"), E("300", "idle"), E("", "talking")]);
        Assert.Equal((null, "talking", null, 2), (_cache.GetState("100"), _cache.GetState("200"), _cache.GetState("300"), _changed));
    }

    [Theory]
    [InlineData("100", " Ringing", 1)]
    [InlineData("100", "talking", 2)]
    [InlineData("101", "ringing", 2)]
    public void BaselineRaisesOnlyWhenContentsDiffer(string ext, string state, int expectedChanged)
    {
        Apply("100", "ringing");
        _cache.Baseline([E(ext, state)]);
        Assert.Equal(expectedChanged, _changed);
    }

    [Fact]
    public void ClearRaisesOnlyWhenSomethingWasCached()
    {
        // Clearing an empty cache raises nothing.
        _cache.Clear();
        Apply("100", "ringing");
        _cache.Clear();
        Assert.Equal((null, 2), (_cache.GetState("100"), _changed));
    }
}
