// Part of the stand-in phone system server (stubs/PbxServer): builds and runs the HTTP side
// (REST, sign-in pages, the chat hub) and the tunnel listener with the SIP side, on 127.0.0.1 over
// one shared PbxState.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Welranex.Mobile.Services;

namespace PbxServer;

public sealed class PbxServerApp : IAsyncDisposable
{
    private readonly WebApplication _web;
    private readonly PbxTunnel _tunnel;

    private PbxServerApp(WebApplication web, PbxState state, int httpPort, PbxTunnel tunnel, PbxCalls calls)
    {
        _web = web;
        State = state;
        HttpPort = httpPort;
        _tunnel = tunnel;
        Calls = calls;
    }

    public PbxState State { get; }
    /// <summary>The registrar and call routing behind the tunnel.</summary>
    public PbxCalls Calls { get; }
    /// <summary>e.g. "http://127.0.0.1:5080", no trailing slash.</summary>
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";
    public int HttpPort { get; }
    /// <summary>The port the tunnel listener uses (handed to devices in DevConfig.Port).</summary>
    public int TunnelPort => State.TunnelPort;
    /// <summary>The server's CA, with its private key.</summary>
    public X509Certificate2 CaCertificate => State.Certificates.Ca;
    /// <summary>The CA-issued serverAuth certificate (with key) for the tunnel listener.</summary>
    public X509Certificate2 ServerCertificate => State.Certificates.Server;

    /// <summary>Starts on 127.0.0.1; port 0 picks a free one. A relative seed path is tried against the
    /// current directory, then beside this assembly.</summary>
    public static async Task<PbxServerApp> StartAsync(string seedPath, int httpPort = 0, int tunnelPort = 0)
    {
        var seed = PbxSeed.Load(ResolveSeed(seedPath));
        // Listening before anything else, so port 0 takes a free port no one else can take first.
        var tunnelListener = new TcpListener(IPAddress.Loopback, tunnelPort);
        tunnelListener.Start();
        var state = new PbxState(seed, new PbxCertificates(seed.SystemName), ((IPEndPoint)tunnelListener.LocalEndpoint).Port);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, httpPort));
        builder.Services.AddSingleton(state);
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        builder.Services.AddAuthentication(DeviceAuthHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, DeviceAuthHandler>(DeviceAuthHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (ApiError e) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new ApiErrorBody { Error = e.Message });
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapAuth();
        app.MapSmsCarrier();
        var api = app.MapGroup("/api/app").RequireAuthorization();
        api.MapPbx();
        api.MapChat();
        app.MapHub<ChatHub>("/hubs/chat").RequireAuthorization();
        state.Hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();

        var calls = new PbxCalls(state);
        var tunnel = new PbxTunnel(state, calls, tunnelListener);
        tunnel.Start();
        try { await app.StartAsync(); }
        catch
        {
            await tunnel.DisposeAsync();
            throw;
        }
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new PbxServerApp(app, state, new Uri(address).Port, tunnel, calls);
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync(CancellationToken ct = default) => _web.WaitForShutdownAsync(ct);

    public async ValueTask DisposeAsync()
    {
        await _tunnel.DisposeAsync();
        await _web.StopAsync();
        await _web.DisposeAsync();
        State.Certificates.Dispose();
    }

    private static string ResolveSeed(string path)
    {
        if (Path.IsPathRooted(path)) return path;
        foreach (var candidate in new[] { Path.GetFullPath(path), Path.Combine(AppContext.BaseDirectory, path), Path.Combine(AppContext.BaseDirectory, Path.GetFileName(path)) })
            if (File.Exists(candidate)) return candidate;
        throw new FileNotFoundException("Seed file not found.", path);
    }
}
