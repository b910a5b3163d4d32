using System.Net.Http.Json;

namespace Welranex.Mobile.Services.Push;

/// <summary>
/// The device-side conversation with the push gateways: removing this device's
/// registration from each of them.
/// </summary>
public sealed class PushGatewayDeviceClient
{
    /// <summary>
    /// The shipped gateway list.
    /// </summary>
    public static readonly IReadOnlyList<Uri> DefaultGateways =
    [
        new Uri("https://push1.gateway.example/"),
    ];

    private readonly HttpClient http;

    public PushGatewayDeviceClient(HttpClient http, IReadOnlyList<Uri> gateways)
    {
        this.http = http;
        Gateways = gateways;
    }

    public IReadOnlyList<Uri> Gateways { get; }

    /// <summary>
    /// Best-effort on every gateway.
    /// </summary>
    public async Task UnregisterAsync(PushIdentity identity, CancellationToken ct)
    {
        // All gateways are contacted in parallel; one failing or unreachable gateway does not stop
        // the others.
        await Task.WhenAll(Gateways.Select(async gateway =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, DeviceUri(gateway, identity));
                request.Headers.Add("X-Device-Secret", identity.Secret);
                // The response status is not checked; an error reply from a gateway still counts
                // as done.
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // No connectivity, or this gateway is down.
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolved relative to the gateway URI, so a base path is kept only when it ends in a slash.
    /// </summary>
    private static Uri DeviceUri(Uri gateway, PushIdentity identity) =>
        new(gateway, $"v1/devices/{identity.RoutingId}");
}
