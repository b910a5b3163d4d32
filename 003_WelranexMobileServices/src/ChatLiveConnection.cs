/*
 * Keeps one SignalR connection to the server's chat hub and turns its incoming invocations into
 * plain .NET events that callers subscribe to. ConnectAsync builds the hub, registers every
 * handler and starts it, reusing an existing connection when the token is unchanged and it is
 * still live or recovering. DisconnectAsync and DisposeAsync tear it down, and all three share one
 * gate so setup and teardown never overlap. Object-shaped payloads go through a shared Parse
 * helper that drops unreadable or incomplete events instead of throwing. The send methods invoke
 * hub methods only while the connection is currently Connected.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Welranex.Mobile.Services;

/// <summary>
/// The live connection built on the ASP.NET Core SignalR client against
/// <c>/hubs/chat</c>. Holds one hub for the lifetime of a signed-in device
/// session.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why the strongly-typed <c>HubConnection.On&lt;…&gt;</c> overloads, and why some events have
/// a hand-written decoder:</b> SignalR deserialises each invocation argument onto the
/// registered handler's parameter type. <c>PresenceChanged(string, bool)</c> and
/// <c>ReadReceipt(long, string)</c> carry a fixed, tiny shape that binds cleanly to a typed
/// <c>Action&lt;…&gt;</c>. The object-shaped events are read through a <c>JsonElement</c>
/// + hand-written decoder with a lenient "best-effort" contract: an unreadable
/// event is skipped, never thrown.
/// </para>
/// <para><b>Concurrency:</b> connect/disconnect are serialised under an internal
/// lock, so the orchestrator may call them from independent code paths without
/// coordination.</para>
/// </remarks>
public sealed class ChatLiveConnection : IChatLive, IAsyncDisposable
{
    /// <summary>
    /// A one-slot semaphore that serialises ConnectAsync and DisconnectAsync, so _hub and
    /// _connectedToken are only written by one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after StartAsync succeeds, so a non-null value has connected at least once; it may
    /// since be reconnecting or disconnected.
    /// </summary>
    private HubConnection? _hub;
    /// <summary>
    /// The token the current hub was built with, compared in ConnectAsync to decide whether the hub
    /// can be reused.
    /// </summary>
    private string? _connectedToken;

    public bool IsConnected
    {
        // Copies the field to a local first, because it is read without the gate and
        // DisconnectAsync may null it between the null check and the State read.
        get { HubConnection? c = this._hub; return c is not null && c.State == HubConnectionState.Connected; }
    }

    public event Action<ChatLiveMessage>? MessagePosted;

    public event Action<long, string>? ReadReceipt;

    public event Action<long>? ConversationChanged;

    public event Action<string, bool>? PresenceChanged;

    public event Action? Reconnected;

    public event Action? Closed;

    public async Task<bool> ConnectAsync(string baseUrl, string apiToken,
        CancellationToken ct = default)
    {
        // Waits outside the try, so a cancelled wait throws without releasing a slot it never
        // took.
        await this._gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A token change always falls through to a rebuild, because the token is baked into
            // the hub's AccessTokenProvider.
            if (this._hub is not null && this._connectedToken == apiToken)
            {
                HubConnectionState s = this._hub.State;
                if (s == HubConnectionState.Connected ||
                    s == HubConnectionState.Connecting ||
                    s == HubConnectionState.Reconnecting)
                {
                    // Reports only whether it is connected right now: a second call with the same
                    // token while the first is still Connecting returns false and builds no new
                    // hub.
                    return this._hub.State == HubConnectionState.Connected;
                }
            }

            // Reached when the token differs or the old hub is Disconnected; disposing it also
            // drops its handlers, so events are never raised twice.
            if (this._hub is not null)
            {
                await this._hub.DisposeAsync().ConfigureAwait(false);
                this._hub = null;
            }

            HubConnection hub = new HubConnectionBuilder()
                .WithUrl(baseUrl.TrimEnd('/') + "/hubs/chat", options =>
                    options.AccessTokenProvider =
                        () => Task.FromResult<string?>(apiToken))
                .WithAutomaticReconnect()
                .Build();

            // Handlers are registered before StartAsync, so invocations that arrive as soon as the
            // connection starts already have a handler.
            hub.On<JsonElement>("MessagePosted", el =>
            {
                ChatLiveMessage? m = ParseMessagePosted(el);
                if (m is not null)
                {
                    this.MessagePosted?.Invoke(m);
                }
            });
            // A fixed two-argument shape, so it binds straight to typed parameters with no
            // decoder.
            hub.On<long, string>("ReadReceipt", (convId, reader) =>
                this.ReadReceipt?.Invoke(convId, reader));
            hub.On<JsonElement>("ConversationChanged", el =>
            {
                long? id = ParseConversationChanged(el);
                if (id is long convId)
                {
                    this.ConversationChanged?.Invoke(convId);
                }
            });
            hub.On<string, bool>("PresenceChanged", (ext, online) =>
                this.PresenceChanged?.Invoke(ext, online));
            hub.On<JsonElement>("SmsMessagePosted", el =>
            {
                SmsLiveMessage? m = ParseSmsMessagePosted(el);
                if (m is not null)
                {
                    this.SmsMessagePosted?.Invoke(m);
                }
            });
            hub.On<JsonElement>("SmsStatusChanged", el =>
            {
                SmsLiveStatus? s = ParseSmsStatus(el);
                if (s is not null)
                {
                    this.SmsStatusChanged?.Invoke(s);
                }
            });
            hub.On<JsonElement>("SmsConversationChanged", el =>
            {
                SmsLiveConversationChange? c = ParseSmsConversationChanged(el);
                if (c is not null)
                {
                    this.SmsConversationChanged?.Invoke(c);
                }
            });
            hub.On<JsonElement>("CallStateChanged", el =>
            {
                CallStateEvent? e = ParseCallState(el);
                if (e is not null)
                {
                    this.CallStateChanged?.Invoke(e);
                }
            });

            // Raised after WithAutomaticReconnect restores the link; the new connection id is not
            // passed on.
            hub.Reconnected += _ =>
            {
                this.Reconnected?.Invoke();
                return Task.CompletedTask;
            };
            hub.Closed += _ =>
            {
                this.Closed?.Invoke();
                return Task.CompletedTask;
            };

            // Any start failure, cancellation included, disposes the new hub and returns false,
            // leaving _hub null so IsConnected and Live report not connected.
            try
            {
                await hub.StartAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await hub.DisposeAsync().ConfigureAwait(false);
                return false;
            }

            // Assigned only after a successful start, so a failed attempt never leaves a
            // half-built hub behind.
            this._hub = hub;
            this._connectedToken = apiToken;
            return true;
        }
        finally
        {
            this._gate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        // Takes no token, so it waits for any ConnectAsync already in progress to finish.
        await this._gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (this._hub is null)
            {
                return;
            }

            // The fields are cleared before disposal, so lock-free readers such as IsConnected and
            // Live see no hub while it is shutting down.
            HubConnection old = this._hub;
            this._hub = null;
            this._connectedToken = null;
            await old.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Live throws InvalidOperationException unless the state is Connected, including while
    /// Reconnecting; a null attachmentId is still sent as an argument.
    /// </summary>
    public Task SendMessageAsync(long conversationId, string body,
        int? attachmentId = null, CancellationToken ct = default)
        => this.Live.InvokeAsync("SendMessage", conversationId, body, attachmentId, ct);

    public Task MarkReadAsync(long conversationId, CancellationToken ct = default)
        => this.Live.InvokeAsync("MarkRead", conversationId, ct);

    public Task JoinConversationAsync(long conversationId, CancellationToken ct = default)
        => this.Live.InvokeAsync("JoinConversation", conversationId, ct);

    /// <summary>
    /// Read without the gate; it checks one snapshot of the field, so a concurrent disconnect
    /// cannot null it mid-check.
    /// </summary>
    private HubConnection Live
    {
        get
        {
            HubConnection? c = this._hub;
            if (c is null || c.State != HubConnectionState.Connected)
            {
                throw new InvalidOperationException("The chat hub is not connected.");
            }

            return c;
        }
    }

    /// <summary>
    /// Returns null when deserialisation gives null, when usable rejects the result or on
    /// JsonException; other exceptions still propagate. For example, a ConversationChanged payload
    /// with ConversationId 0 fails the "&gt; 0" check, so no event is raised.
    /// </summary>
    private static T? Parse<T>(JsonElement element,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        Func<T, bool> usable) where T : class
    {
        try
        {
            T? parsed = JsonSerializer.Deserialize(element, typeInfo);
            return parsed is not null && usable(parsed) ? parsed : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Best-effort decode of a <c>MessagePosted</c> payload.</summary>
    public static ChatLiveMessage? ParseMessagePosted(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.ChatLiveMessage,
            static _ => true);

    /// <summary>
    /// Best-effort decode of a <c>ConversationChanged</c> payload; returns the
    /// changed conversation's id, or null when the payload is not shaped as
    /// expected.
    /// </summary>
    public static long? ParseConversationChanged(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.ChatLiveConversationChange,
            static c => c.ConversationId > 0)?.ConversationId;

    // ------------------------------------------------- SMS / call hub events ----

    public event Action<SmsLiveMessage>? SmsMessagePosted;

    /// <summary>
    /// Raised only when both ConversationId and ChatMessageId are positive.
    /// </summary>
    public event Action<SmsLiveStatus>? SmsStatusChanged;

    public event Action<SmsLiveConversationChange>? SmsConversationChanged;

    /// <summary>
    /// Raised only when Extension and State are both non-empty.
    /// </summary>
    public event Action<CallStateEvent>? CallStateChanged;

    /// <summary>Best-effort decode of an <c>SmsMessagePosted</c> payload.</summary>
    public static SmsLiveMessage? ParseSmsMessagePosted(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.SmsLiveMessage,
            static e => e.ConversationId > 0);

    /// <summary>Best-effort decode of an <c>SmsStatusChanged</c> payload.</summary>
    public static SmsLiveStatus? ParseSmsStatus(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.SmsLiveStatus,
            static e => e is { ConversationId: > 0, ChatMessageId: > 0 });

    /// <summary>Best-effort decode of a <c>CallStateChanged</c> payload.</summary>
    public static CallStateEvent? ParseCallState(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.CallStateEvent,
            static e => e is { Extension.Length: > 0, State.Length: > 0 });

    /// <summary>Best-effort decode of an <c>SmsConversationChanged</c> payload.</summary>
    public static SmsLiveConversationChange? ParseSmsConversationChanged(JsonElement element)
        => Parse(element, ChatApiJsonContext.Default.SmsLiveConversationChange,
            static e => e.ConversationId > 0);

    /// <summary>
    /// DisconnectAsync takes and releases the gate before it is disposed, so the instance must not
    /// be connected again afterward.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await this.DisconnectAsync().ConfigureAwait(false);
        this._gate.Dispose();
    }
}
