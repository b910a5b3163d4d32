/*
 * Drives the app's services end to end against the test server from ServerFixture: service
 * registration, PBX data, persisted UI state, chat and SMS threads, reconnect back-off, voicemail
 * and recordings, contact presence and call transfer. Each test starts its own app through
 * AppHarness, and most sign in by enrolling a user on the server and saving the returned config,
 * then act through services or view models. View models are resolved on the main thread through
 * HostPlatform. Effects that land later are awaited by polling with AppHarness.WaitUntilAsync.
 */
using System.Text;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using Welranex.Mobile.Core;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;
using Welranex.Tests.Calls;
using Welranex.Tests.Server;

namespace Welranex.Tests.App;

[Collection("App")]
public class AppServicesTests(ServerFixture server)
{
    /// <summary>
    /// Starts an app with no stored config, so AppHarness.Start returns without waiting for the
    /// reconnect supervisor. It then enrols the user on the test server and saves the returned
    /// config with the server's base URL, and services that read ConfigStore afterwards act as that
    /// user. The code goes to EnrolAsync only for users that need one.
    /// </summary>
    private async Task<HostApp> SignedInAsync(string user, string password, string? code = null)
    {
        var app = AppHarness.Start();
        await app.Get<ConfigStore>().SaveAsync(await server.EnrolAsync(user, password, code), server.BaseUrl);
        return app;
    }

    [Fact]
    public void Everything_MauiProgram_registers_resolves()
    {
        var app = AppHarness.Start();
        var isService = app.Get<IServiceProviderIsService>();
        // Keeps every type the container reports as a registered service, from the app assembly
        // and the assembly holding TunnelSession. Open generic definitions are dropped because
        // GetRequiredService cannot build an instance from one.
        var types = typeof(Welranex.Mobile.App).Assembly.GetTypes().Concat(typeof(TunnelSession).Assembly.GetTypes())
            .Where(t => !t.IsGenericTypeDefinition && isService.IsService(t)).ToList();
        // A floor on the count stops the resolve step below from passing when the scan finds
        // almost nothing.
        Assert.True(types.Count > 50);
        // Each type is resolved on the main thread; a registration whose dependencies cannot be
        // built makes GetRequiredService throw and fails the test.
        HostPlatform.RunOnMain(() => types.ForEach(t => Assert.NotNull(app.Services.GetRequiredService(t))));
    }

    [Fact]
    public async Task RealPbxData_reads_and_writes_the_system_and_falls_back_to_the_demo_without_a_config()
    {
        // Started without a config, IPbxData answers from its demo set, which the test expects to
        // hold 15 contacts.
        var demo = AppHarness.Start().Get<IPbxData>();
        Assert.Equal(15, (await demo.GetContactsAsync()).Count);

        // With alice's config saved, contacts, phonebook, presence, meetings and queue login all
        // come from or change the test server's state.
        var data = (await SignedInAsync("alice", "alice-pass")).Get<IPbxData>();
        Assert.Contains(await data.GetContactsAsync(), c => c is { Number: "203", DisplayName: "Carol Chen" });
        Assert.Contains(await data.GetPhonebookAsync(), p => p.Number == "+15550100");
        Assert.Equal("Available", await data.SetPresenceAsync("Available", "in the office"));
        Assert.Contains((await data.GetMeetingsAsync())!, m => m.DialInCode == "5300");
        // The call returns the new queue state as a nullable value, and LoggedIn must now be
        // false.
        var queues = await data.SetQueueLoggedInAsync(false);
        Assert.False(queues!.LoggedIn);
    }

    [Fact]
    public async Task DesktopUiState_ConfigStore_and_window_size_survive_a_restart()
    {
        // Both starts use one data folder, so the second app reads what the first wrote.
        var folder = AppHarness.NewDataFolder();
        var first = AppHarness.Start(data: folder);
        var config = await server.EnrolAsync("carol", "carol-pass");
        await first.Get<ConfigStore>().SaveAsync(config, server.BaseUrl);
        var ui = first.Get<DesktopUiState>();
        ui.RingerVolume = 35;
        ui.DialDevice = DialDevice.DeskPhone;
        ui.SetHotkey(HotkeyAction.Mute, new HotkeyGesture(HotkeyModifiers.Control, 77, "M"));
        // DesktopWindowSize is saved statically, outside any app instance; Load after the restart
        // returns the pair as doubles.
        DesktopWindowSize.Save(640, 900);

        var again = AppHarness.Start(data: folder);
        var restored = again.Get<DesktopUiState>();
        // Ringer volume, dial device and the Mute hotkey's key name all come back, the volume as
        // the double 35.0.
        Assert.Equal((35.0, DialDevice.DeskPhone, "M"), (restored.RingerVolume, restored.DialDevice, restored.GetHotkey(HotkeyAction.Mute)!.KeyName));
        // The config reloads with carol's extension 203 and the base URL it was saved with.
        Assert.Equal(("203", server.BaseUrl), ((await again.Get<ConfigStore>().LoadAsync())!.Config.Extension, again.Get<ConfigStore>().BaseUrl));
        Assert.Equal((640.0, 900.0), DesktopWindowSize.Load());
    }

    [Fact]
    public async Task ChatStore_loads_conversations_and_sends_and_receives()
    {
        var app = await SignedInAsync("alice", "alice-pass");
        var chat = app.Get<ChatStore>();
        // EnsureDmAsync returns a nullable conversation id for the direct conversation with 202; a
        // message is then sent into it.
        var dm = (await chat.EnsureDmAsync("202"))!.Value;
        Assert.True((await chat.SendAsync(dm, "hello bob")).Sent);
        // After EnsureLiveAsync starts the live connection, the new conversation is in the store's
        // list.
        await chat.EnsureLiveAsync();
        Assert.Contains(chat.Conversations, c => c.Id == dm);
        var received = new TaskCompletionSource<ChatLiveMessage>();
        // The handler ignores messages that are not from 202 and completes on the first one from
        // 202; TrySetResult lets later events pass without throwing.
        chat.MessagePosted += m => { if (m.FromExtension == "202") received.TrySetResult(m); };

        // Bob enrols with his code and joins the same conversation on his own live connection;
        // reading it through ChatApiClient shows alice's text reached the server.
        var bob = (await server.EnrolAsync("bob", "bob-pass", "246810")).ApiToken!;
        await using var bobLive = new ChatLiveConnection();
        await bobLive.ConnectAsync(server.BaseUrl, bob);
        await bobLive.JoinConversationAsync(dm);
        Assert.Contains((await new ChatApiClient().GetMessagesAsync(server.BaseUrl, bob, dm)).Value!, m => m.Body == "hello bob");
        await bobLive.SendMessageAsync(dm, "hi alice");
        // Bob's reply must arrive through alice's live connection within ten seconds.
        Assert.Equal("hi alice", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).Body);
    }

    [Fact]
    public async Task An_inbound_text_is_listed_as_an_SMS_thread_and_a_reply_is_sent()
    {
        var app = await SignedInAsync("bob", "bob-pass", "246810");
        using var http = new HttpClient();
        foreach (var body in new[] { "Your order shipped", "It arrives Monday" })
        {
            // Each text is posted, in order, to the server's carrier SMS endpoint from an outside
            // number to the number the test expects to reach bob, so the thread ends with two
            // inbound messages.
            var text = new FormUrlEncodedContent(new Dictionary<string, string> { ["from"] = "+15550100", ["to"] = "+15550202", ["body"] = body });
            (await http.PostAsync(server.BaseUrl + "/carrier/sms", text)).EnsureSuccessStatusCode();
        }

        var store = app.Get<ChatStore>();
        // A direct message to 203 gives the list a non-SMS conversation with nothing unread, which
        // the filter checks below need.
        Assert.True((await store.SendAsync((await store.EnsureDmAsync("203"))!.Value, "read by me")).Sent);

        var chat = HostPlatform.RunOnMain(() => app.Get<ChatViewModel>());
        // Attach and LoadAsync run on the main thread; the SMS thread may appear later, so the
        // test polls for it.
        await HostPlatform.RunOnMainAsync(() => { chat.Attach(); return chat.LoadAsync(); });
        await AppHarness.WaitUntilAsync(() => chat.Conversations.Any(r => r.IsSms));
        var row = HostPlatform.RunOnMain(() => chat.Conversations.Single(r => r.IsSms));
        // The thread takes the phonebook name of the sender as its title, shows the newest text as
        // its snippet and is unread.
        Assert.Equal(("Northwind Supplies", "It arrives Monday", true), (row.Title, row.Snippet, row.HasUnread));
        Assert.Contains(chat.Conversations, r => r is { IsSms: false, HasUnread: false });
        // Filter 1 leaves only unread rows, so the read direct conversation drops out; filter 0
        // brings back the full list.
        HostPlatform.RunOnMain(() => chat.FilterIndex = 1);
        Assert.All(chat.Conversations, r => Assert.True(r.HasUnread));
        HostPlatform.RunOnMain(() => chat.FilterIndex = 0);

        await HostPlatform.RunOnMainAsync(() => chat.OpenConversationAsync(row));
        // Opening the thread lists its messages oldest first.
        Assert.Equal(["Your order shipped", "It arrives Monday"], chat.Messages.Select(m => m.Body));
        chat.ComposerText = "Thanks!";
        HostPlatform.RunOnMain(() => chat.SendCommand.Execute(null));
        // The reply is added as the user's own message, and the wait holds until its SMS status
        // reads sent.
        await AppHarness.WaitUntilAsync(() => chat.Messages.LastOrDefault() is { Mine: true, Body: "Thanks!", SmsStatusText: "sent" });
        // Reopening loads the thread again, so the reply must have been stored and not only shown.
        await HostPlatform.RunOnMainAsync(() => chat.OpenConversationAsync(row));
        Assert.Equal(["Your order shipped", "It arrives Monday", "Thanks!"], chat.Messages.Select(m => m.Body));
    }

    [Fact]
    public async Task A_thread_opens_on_its_newest_page_and_load_earlier_adds_the_older_page_above()
    {
        var app = await SignedInAsync("carol", "carol-pass");
        // Texts m1 to m102 are put straight into the server state for carol's extension 203.
        for (var i = 1; i <= 102; i++) await server.App.State.ReceiveSmsAsync("203", "+15550177", $"m{i}");
        var chat = HostPlatform.RunOnMain(() => app.Get<ChatViewModel>());
        await HostPlatform.RunOnMainAsync(() => { chat.Attach(); return chat.LoadAsync(); });
        await AppHarness.WaitUntilAsync(() => chat.Conversations.Any(r => r.IsSms));
        await HostPlatform.RunOnMainAsync(() => chat.OpenConversationAsync(chat.Conversations.Single(r => r.IsSms)));
        // The thread opens on the newest 50 messages, m53 to m102, which leaves 52 older ones, so
        // load earlier is shown.
        Assert.Equal(("m53", "m102", true), (chat.Messages[0].Body, chat.Messages[^1].Body, chat.ShowLoadEarlier));

        // A double tap loads the older page once.
        HostPlatform.RunOnMain(() => { chat.LoadEarlierCommand.Execute(null); chat.LoadEarlierCommand.Execute(null); });
        // One more page of 50 gives 100 messages, m3 to m102; two remain, so load earlier stays
        // shown.
        await AppHarness.WaitUntilAsync(() => chat.Messages.Count == 100);
        Assert.True(chat.ShowLoadEarlier);
        HostPlatform.RunOnMain(() => chat.LoadEarlierCommand.Execute(null));
        // The last tap adds m1 and m2; the list then runs m1 to m102 in order and nothing older is
        // left.
        await AppHarness.WaitUntilAsync(() => chat.Messages.Count == 102);
        Assert.Equal(Enumerable.Range(1, 102).Select(i => $"m{i}"), chat.Messages.Select(m => m.Body));
        Assert.False(chat.ShowLoadEarlier);
    }

    [Fact]
    public async Task Reconnect_loop_backs_off_and_retry_now_cuts_the_wait()
    {
        int attempts = 0;
        var waits = new List<TimeSpan>();
        // The attempt delegate fails on calls 1 and 2 and succeeds on call 3; the second delegate
        // checks the same count.
        var loop = new ReconnectLoop(_ => Task.FromResult(++attempts >= 3), () => attempts >= 3);
        loop.Waiting += waits.Add;
        loop.Start();
        await AppHarness.WaitUntilAsync(() => waits.Count >= 2, 10);
        // Waiting reports each delay as it begins, so after the first two failures the test sees 1
        // s and then 2 s.
        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], waits.Take(2));
        // RetryNow ends the 2 s wait early; the third attempt must then come within the one-second
        // poll limit, which the full wait would exceed.
        loop.RetryNow();
        await AppHarness.WaitUntilAsync(() => attempts >= 3, 1);
        await loop.StopAsync();

        var app = AppHarness.Start();
        var supervisor = app.Get<TunnelReconnectSupervisor>();
        // The enrolled config is copied with port 1, where the test expects connecting to fail, so
        // the supervisor enters its back-off waits.
        var config = (await server.EnrolAsync("carol", "carol-pass")) with { Port = 1 };
        await app.Get<ConfigStore>().SaveAsync(config, server.BaseUrl);
        supervisor.Start(config);
        // The retry text names the current delay, 1 s or 2 s, depending on how many attempts had
        // failed when the poll reads it.
        await AppHarness.WaitUntilAsync(() => supervisor.PendingRetryText is "Reconnecting in 1s…" or "Reconnecting in 2s…");
        await supervisor.StopAsync();
        Assert.False(supervisor.IsSupervising);
    }

    [Fact]
    public async Task Voicemail_and_recordings_list_play_and_delete()
    {
        var app = await SignedInAsync("carol", "carol-pass");
        // 8000 samples make one second at the 8 kHz rate written in the header.
        var wav = Wav(8000);
        // A voicemail and a recording for 203 are added straight into the server state, both with
        // the same audio.
        server.App.State.AddVoicemail("203", "202", "Bob Brennan", wav, 1, "call me");
        server.App.State.AddRecording("203", "out", "201", "Alice Archer", DateTimeOffset.UtcNow, 1, wav);

        var voicemail = HostPlatform.RunOnMain(() => app.Get<VoicemailViewModel>());
        await voicemail.LoadAsync();
        var row = Assert.Single(voicemail.Voicemails);
        Assert.True(row.Unheard);
        // Playing marks the row heard here and on the server, as the read back through IPbxData
        // shows.
        await voicemail.TogglePlayAsync(row);
        Assert.False(row.Unheard);
        Assert.True((await app.Get<IPbxData>().GetVoicemailsAsync()).Single().Heard);
        // Filter 1 lists nothing once the only voicemail is heard; filter 2 lists it after it is
        // saved.
        voicemail.FilterIndex = 1;
        Assert.Empty(voicemail.Voicemails);
        voicemail.FilterIndex = 0;
        await voicemail.ToggleSavedAsync(voicemail.Voicemails.Single());
        voicemail.FilterIndex = 2;
        Assert.True(Assert.Single(voicemail.Voicemails).Saved);
        Assert.True(await app.Get<IPbxData>().DeleteVoicemailAsync(row.Id));

        var recordings = HostPlatform.RunOnMain(() => app.Get<RecordingsViewModel>());
        await recordings.LoadAsync();
        var rec = Assert.Single(recordings.Recordings);
        Assert.Equal("Alice Archer", rec.Name);
        await recordings.TogglePlayAsync(rec);
        // Playing a recording either starts playback or sets a status on the row, and the test
        // accepts both.
        Assert.True(rec.IsPlaying || rec.HasStatus);
        Assert.Equal(RecordingDeleteOutcome.Deleted, await app.Get<IPbxData>().DeleteRecordingAsync(rec.Id));
        // Loading again after the server-side delete leaves the list empty.
        await recordings.LoadAsync();
        Assert.True(recordings.IsEmpty);
    }

    [Fact]
    public async Task A_colleagues_call_shows_on_the_contact_list_of_a_phone()
    {
        // Carol uses the phone idiom; her config is saved after start, then contacts load on the
        // main thread and the live chat connection starts.
        var app = AppHarness.Start("phone");
        await app.Get<ConfigStore>().SaveAsync(await server.EnrolAsync("carol", "carol-pass"), server.BaseUrl);
        var contacts = HostPlatform.RunOnMain(() => app.Get<ContactsViewModel>());
        await HostPlatform.RunOnMainAsync(contacts.LoadAsync);
        await app.Get<ChatStore>().EnsureLiveAsync();
        Assert.Contains(contacts.Contacts, c => c is { Number: "202", StatusText: "Available" });

        // Alice and bob connect as separate phones; alice's call to 202 must later turn bob's row
        // to On a call in carol's list, so the test polls for it.
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await alice.CallAsync(bob, "202");
        await AppHarness.WaitUntilAsync(() => contacts.Contacts.Any(c => c is { Number: "202", StatusText: "On a call" }));
        // Hanging up ends alice's call before the phones are disposed.
        await alice.Session.HangupAsync();
    }

    [Fact]
    public async Task Transfer_after_an_added_call_has_closed_asks_for_a_blind_transfer_target()
    {
        var folder = AppHarness.NewDataFolder();
        // Install runs first so the fresh ConfigStore writes into the new folder; AppHarness.Start
        // on that folder then waits for the reconnect supervisor.
        HostPlatform.Install(folder);
        await new ConfigStore().SaveAsync(await server.EnrolAsync("alice", "alice-pass"), server.BaseUrl);
        var app = AppHarness.Start(data: folder);
        var session = app.Get<TunnelSession>();
        await AppHarness.WaitUntilAsync(() => session.IsRegistered);
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        // The incoming-call task is taken before dialing so bob is already waiting when the call
        // rings; the test goes on without awaiting the call task.
        var ringing = bob.Incoming();
        _ = session.CallAsync("202");
        await ringing;
        await bob.Session.AnswerAsync();
        await AppHarness.WaitUntilAsync(() => session.CallAnsweredAt is not null);

        var call = HostPlatform.RunOnMain(() => app.Get<InCallViewModel>());
        var consulted = carol.Incoming();
        // On the main thread the test adds a call, enters 203 and confirms, which rings carol as a
        // consult call while bob's call stays up.
        HostPlatform.RunOnMain(() => { call.AddCallCommand.Execute(null); call.TransferTarget = "203"; call.TransferConfirmCommand.Execute(null); });
        await consulted;
        await carol.Session.AnswerAsync();
        await AppHarness.WaitUntilAsync(() => call.ConsultAnswered);
        await carol.Session.HangupAsync();
        await AppHarness.WaitUntilAsync(() => !call.IsConsultOpen);
        // Once carol hangs up and the consult has closed, Transfer prompts for a blind transfer
        // target, with the earlier 203 cleared.
        HostPlatform.RunOnMain(() => call.TransferCommand.Execute(null));
        Assert.Equal(("Transfer to", ""), (call.TargetPromptTitle, call.TransferTarget));
        await session.HangupAsync();
    }

    /// <summary>One second of silence as 8 kHz 16-bit mono WAV.</summary>
    private static byte[] Wav(int samples)
    {
        // Writes a 44-byte PCM WAV header and then zeroed samples. RIFF size is 36 plus the data
        // length; the fmt chunk is 16 bytes with format 1, one channel, 8000 Hz, 16000 bytes per
        // second, 2-byte blocks and 16 bits; the data length is samples times 2. With 8000 samples
        // this gives 16000 bytes of silence in a 16044-byte file.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples * 2); w.Write(new byte[samples * 2]);
        return ms.ToArray();
    }
}
