using PbxServer;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Server;

/// <summary>The stand-in phone system, started in-process on free loopback ports, with helpers to enrol devices.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public PbxServerApp App { get; private set; } = null!;
    public string BaseUrl => App.BaseUrl;

    public async Task InitializeAsync() => App = await PbxServerApp.StartAsync("seed.json");

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>Signs a seeded user in through the app's own EnrollmentClient and returns the device config.</summary>
    public async Task<DevConfig> EnrolAsync(string user, string password, string? code = null)
    {
        using var client = new EnrollmentClient();
        var result = await client.SignInAsync(BaseUrl, user, password, code);
        return result.Config ?? throw new InvalidOperationException($"{user}: {result.Status} {result.Error}");
    }
}
