using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels
{
    public sealed record HistoryRow(
        string Number,
        string DisplayName,
        string NumberText,
        string TimeText,
        bool IsMissed,
        bool IsInbound,
        bool IsOutbound,
        Color NameColor,
        string RouteText,
        bool HasRoute,
        string TimeOfDay,
        Color NameColorDesktop);

    /// Day-grouped rows for the flat call feed — one scrolling list with a header per day.
    public sealed class HistoryDayGroup : List<HistoryRow>
    {
        public HistoryDayGroup(string day, IEnumerable<HistoryRow> rows) : base(rows) => Day = day;
        public string Day { get; }
    }

    public sealed class HistoryViewModel : ViewModelBase
    {
        private readonly IPbxData _data;
        private readonly TunnelSession _session;

        private IReadOnlyList<CallHistoryItem> _all = Array.Empty<CallHistoryItem>();
        // Agent-only rows — callers who rang a queue and hung up. Refreshed on every load (an
        // extension that isn't an agent just gets an empty list, and the filter segment stays hidden)
        // so gaining/losing agent status doesn't need a page reload.
        private IReadOnlyList<PbxAbandonedCall> _abandoned = Array.Empty<PbxAbandonedCall>();
        private bool _isAgent;
        private int _filter;        // 0 = All, 1 = Missed, 2 = Queue (agents only)
        private string _search = string.Empty;
        private string _hint = string.Empty;
        private bool _dialing;
        private bool _isEmpty;
        private readonly Command _showAllCommand;
        private readonly Command _showMissedCommand;

        public ObservableCollection<HistoryRow> Calls { get; } = new();
        public ObservableCollection<HistoryDayGroup> CallDays { get; } = new();

        /// All | Missed for everyone; three tabs (All | Missed | Queue) for an agent — the list is a
        /// filterable trend log, not a short "recent" snapshot.
        public string FilterOptions => _isAgent ? "All,Missed,Queue" : "All,Missed";
        public IList<string> FilterItems => _isAgent ? new List<string> { "All", "Missed", "Queue" } : new List<string> { "All", "Missed" };

        public HistoryViewModel(IPbxData data, TunnelSession session)
        {
            _data = data;
            FeedRefresh.ReloadOnRefresh(_data, LoadAsync);
            _session = session;
            _showAllCommand = new Command(() => FilterIndex = 0);
            _showMissedCommand = new Command(() => FilterIndex = 1);
        }

        public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

        public int FilterIndex
        {
            get => _filter;
            set
            {
                // Clamp rather than trust the binding: an agent-only tab becomes unreachable the
                // moment agent status drops, and the UI alone can't be relied on to enforce that.
                int normalized = value < 0 || value > 2 || (value == 2 && !_isAgent) ? 0 : value;
                // Set returns false when the value is unchanged, so re-selecting the current tab
                // skips the notifications and the rebuild.
                if (!Set(ref _filter, normalized)) return;
                Apply();
            }
        }

        public string Search { get => _search; set { if (Set(ref _search, value)) Apply(); } }

        public string Hint
        {
            get => _hint;
            private set { if (Set(ref _hint, value)) OnPropertyChanged(nameof(HasHint)); }
        }
        public bool HasHint => _hint.Length > 0;

        public async Task LoadAsync()
        {
            // Both requests start before either is awaited, so they run concurrently.
            var historyTask = _data.GetCallHistoryAsync();
            var queuesTask = _data.GetQueueStateAsync();
            _all = await historyTask;
            var queues = await queuesTask;
            // A null state, null list or zero queues all count as not an agent.
            bool isAgent = queues?.Queues?.Count > 0;
            // Abandoned calls are fetched only for agents, and a null result becomes an empty
            // list.
            _abandoned = isAgent ? await _data.GetAbandonedCallsAsync() ?? Array.Empty<PbxAbandonedCall>() : Array.Empty<PbxAbandonedCall>();
            if (isAgent != _isAgent)
            {
                _isAgent = isAgent;
                OnPropertyChanged(nameof(FilterOptions));
                OnPropertyChanged(nameof(FilterItems));
                // Leaving the Queue tab here matters because Apply would otherwise keep showing
                // the abandoned list to a non-agent.
                if (!isAgent && _filter == 2) FilterIndex = 0;
            }
            Apply();
        }

        /// Navigates straight into the in-call screen and dials the row's number. One in-flight
        /// guard, and a hint when we're not connected or registered rather than a no-op.
        public async Task DialAsync(HistoryRow row)
        {
            // Only one call-back at a time; a second tap during navigation is ignored.
            if (_dialing) return;
            if (!_session.IsConnected) { Hint = "Not connected — sign in to call back"; return; }
            if (!_session.IsRegistered) { Hint = "Registering… try again in a moment"; return; }

            _dialing = true;
            try
            {
                Hint = string.Empty;
                // The number goes into a query string, so it is escaped: "+15551234" becomes
                // "%2B15551234" rather than reading "+" as a space.
                await Shell.Current.GoToAsync("incall?number=" + Uri.EscapeDataString(row.Number));
                // The call is not awaited, so the in-flight flag clears once navigation finishes,
                // not when the call ends.
                _ = _session.CallAsync(row.Number);
            }
            finally { _dialing = false; }
        }

        private void Apply()
        {
            // The Queue tab has its own source and ignores the Missed predicate.
            if (_filter == 2)
            {
                ApplyAbandoned();
                return;
            }

            // Whitespace-only search is treated as no search.
            var q = _search.Trim();
            var visible = _all
                .Where(c => _filter != 1 || c.Missed)
                .Where(c => q.Length == 0
                    || c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || c.Number.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.When)
                .ToList();

            // Calls and CallDays are both rebuilt from the same sorted list, so the flat and
            // grouped views always agree.
            Calls.Clear();
            foreach (var c in visible)
                Calls.Add(ToRow(c));

            CallDays.Clear();
            // Group keys are local calendar dates. The list is already newest-first and GroupBy
            // keeps first-seen order, so days and their rows stay newest-first.
            foreach (var g in visible.GroupBy(c => c.When.LocalDateTime.Date))
                CallDays.Add(new HistoryDayGroup(
                    DayHeader(g.Key),
                    g.Select(ToRow)));

            IsEmpty = Calls.Count == 0;
        }

        private static HistoryRow ToRow(CallHistoryItem c)
        {
            // IsInbound excludes missed calls so a missed row shows only as missed, while
            // IsOutbound ignores Missed.
            string routeText = RouteDetail(c);
            return new HistoryRow(
                c.Number,
                c.DisplayName,
                Format.Number(c.Number),
                Format.Relative(c.When),
                c.Missed,
                IsInbound: !c.Missed && c.Direction == CallDirection.Inbound,
                IsOutbound: c.Direction == CallDirection.Outbound,
                OperatorColors.Get(c.Missed ? "OpError" : "OpInk"),
                routeText,
                routeText.Length > 0,
                c.When.LocalDateTime.ToString("h:mm tt"),
                OperatorColors.Get(c.Missed ? "OpErrorInk" : "OpInk"));
        }

        /// Route + ring summary for a row: "via Sales · rang 14m 26s" for a missed call, just
        /// "via Sales" for an answered one, nothing for a direct-to-extension call.
        internal static string RouteDetail(CallHistoryItem c)
        {
            // Either part may be absent and is dropped before joining; with both absent the result
            // is "".
            string? via = c.Route is null ? null : "via " + c.Route;
            // Ring time is shown only for a missed call with a positive ring count.
            string? ring = c.Missed && c.RingSeconds > 0 ? "rang " + Format.Duration(c.RingSeconds) : null;
            return string.Join(" · ", new[] { via, ring }.Where(s => s is not null));
        }

        private void ApplyAbandoned()
        {
            var q = _search.Trim();
            // DisplayName may be null here, so a null name never matches the search.
            var visible = _abandoned
                .Where(c => q.Length == 0
                    || (c.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                    || c.Number.Contains(q, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(c => c.StartedUtc)
                .ToList();

            Calls.Clear();
            foreach (var c in visible)
                Calls.Add(ToRow(c));

            CallDays.Clear();
            foreach (var g in visible.GroupBy(c => c.StartedUtc.LocalDateTime.Date))
                CallDays.Add(new HistoryDayGroup(
                    DayHeader(g.Key),
                    g.Select(ToRow)));

            IsEmpty = Calls.Count == 0;
        }

        private static HistoryRow ToRow(PbxAbandonedCall c)
        {
            // A null or empty queue name falls back to the queue number.
            var queue = string.IsNullOrEmpty(c.QueueName) ? c.QueueNumber : c.QueueName!;
            var routeText = c.CalledBack
                ? queue + " · called back"
                : queue + " · waited " + Format.Duration(c.WaitSeconds);
            // HasRoute is always true here because the route text always contains the queue.
            return new HistoryRow(
                c.Number,
                c.DisplayName ?? Format.Number(c.Number),
                Format.Number(c.Number),
                Format.Relative(c.StartedUtc),
                // "Missed" is the wrong framing for a lost queue call — but a lost call you never
                // recovered is exactly what the "Missed" tab is useful for, so that distinction
                // stays; the success case is styled like any other inbound row.
                IsMissed: !c.CalledBack,
                IsInbound: c.CalledBack,
                IsOutbound: false,
                OperatorColors.Get(c.CalledBack ? "OpInk" : "OpError"),
                routeText,
                true,
                c.StartedUtc.LocalDateTime.ToString("h:mm tt"),
                OperatorColors.Get(c.CalledBack ? "OpInk" : "OpErrorInk"));
        }

        private static string DayHeader(DateTime date)
        {
            // Keys are dates with no time part, so plain equality against local today works.
            var today = DateTime.Today;
            if (date == today) return "TODAY";
            if (date == today.AddDays(-1)) return "YESTERDAY";
            // The year appears only for other years, e.g. "MAR 5" this year versus "MAR 5 2023".
            return date.ToString(date.Year == today.Year ? "MMM d" : "MMM d yyyy").ToUpperInvariant();
        }
    }
}
