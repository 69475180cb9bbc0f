/*
 * Builds the Board Information view: each board pin becomes a PinRow with a display label and a
 * colour, and the whole set is sent as JSON into a WebView2 page. InitializeAsync must run first:
 * it prepares the WebView2 environment, loads the HTML page, waits for navigation, calls initBoard
 * with the board layout and then sends the first pin states. After that, pin-claim changes send
 * new states at once, while changes to DIO pins and analog channels are collected by a 100 ms
 * timer on the UI thread. Every send rebuilds PinRows from scratch and calls updatePins. Cleanup
 * removes the subscriptions the constructor made.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels
{
    /// <summary>
    /// Represents a single pin row in the datagrid.
    /// </summary>
    public partial class PinRow : ObservableObject
    {
        /// <summary>
        /// One shared set of brushes for every row, built once when the type is first used rather
        /// than once per row.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> _brushes = BuildBrushes();

        public string Id { get; init; } = "";
        public int Number { get; init; }
        /// <summary>
        /// Holds one of the keys used by StateLabel and the brush table; rows default to "free".
        /// </summary>
        public string State { get; init; } = "free";
        public string Owner { get; init; } = "";
        public List<string> Functions { get; init; } = new();
        public bool IsPwm { get; init; }
        public bool IsReserved { get; init; }
        public string CustomLabel { get; init; } = "";
        /// <summary>
        /// BuildPinData sets this only for enabled output pins; every other row leaves it null.
        /// </summary>
        public bool? Value { get; init; }

        [ObservableProperty]
        private bool _isHighlighted;

        /// <summary>
        /// For example, Functions ["SDA", "PWM"] gives "SDA, PWM", and an empty list gives a dash.
        /// </summary>
        public string FunctionsText => Functions.Count > 0
            ? string.Join(", ", Functions)
            : "—";

        public string StateLabel
        {
            get
            {
                // An unknown state string is shown as it is rather than mapped to a label.
                string label = State switch
                {
                    "free" => "Free",
                    "reserved" => "Reserved",
                    "dio_in" => "DIO In",
                    "dio_out" => "DIO Out",
                    "pwm" => "PWM",
                    "spi" => "SPI",
                    "i2c" => "I2C",
                    "sqw" => "SQW",
                    "analog" => "Analog",
                    "conflict" => "Conflict",
                    "claimed" => "Claimed",
                    _ => State,
                };
                // For example, a "dio_out" row with Value true reads "DIO Out = HIGH"; other
                // states ignore Value.
                if (State == "dio_out" && Value.HasValue)
                    label += Value.Value ? " = HIGH" : " = LOW";
                return label;
            }
        }

        /// <summary>
        /// An unknown state falls back to the "free" brush, so the lookup cannot throw while that
        /// key exists.
        /// </summary>
        public SolidColorBrush StateColorBrush =>
            _brushes.TryGetValue(State, out var b) ? b : _brushes["free"];

        private static Dictionary<string, SolidColorBrush> BuildBrushes() => new()
        {
            ["free"] = Make("#606080"),
            ["reserved"] = Make("#C62828"),
            ["dio_in"] = Make("#569CD6"),
            ["dio_out"] = Make("#CE9178"),
            ["pwm"] = Make("#C586C0"),
            ["spi"] = Make("#4EC9B0"),
            ["i2c"] = Make("#DCDCAA"),
            ["sqw"] = Make("#6A9955"),
            ["analog"] = Make("#9B7DD4"),
            ["conflict"] = Make("#F44747"),
            ["claimed"] = Make("#888888"),
        };

        private static SolidColorBrush Make(string hex)
        {
            // ConvertFromString parses the "#RRGGBB" text and returns an object, so the result is
            // cast to Color.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush cannot be modified and can be shared across threads, which the static
            // table needs.
            b.Freeze();
            return b;
        }
    }

    /// <summary>
    /// Board Information window.
    /// The pinout map and pin table are rendered in an embedded WebView2 page.
    /// Pin state updates are pushed via ExecuteScriptAsync.
    /// State subscriptions are cached and torn down in Cleanup() so reopening
    /// doesn't accumulate stale event handlers.
    /// </summary>
    public partial class BoardInfoViewModel : ObservableObject
    {
        /// <summary>
        /// The camelCase policy matters only for the fallback layout object, turning Board and Rows
        /// into "board" and "rows"; the pin payload already uses lowercase names.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        };

        private readonly BoardConnection _connection;
        private readonly BoardCardViewModel _cardVm;
        private readonly PinConflictService _conflicts;

        /// <summary>
        /// Null until InitializeAsync runs; while it is null, PushPinStatesAsync does nothing.
        /// </summary>
        private WebView2? _webView;
        /// <summary>
        /// Set by the navigation handler; script calls are skipped until the page has finished
        /// loading.
        /// </summary>
        private bool _navComplete;
        /// <summary>
        /// Created on the first ScheduleRefresh call and cleared in Cleanup.
        /// </summary>
        private DispatcherTimer? _refreshDebounce;

        public string BoardTitle => _connection.Board.DisplayName;
        public string BoardId => _connection.Board.Id;

        // ── Header banner properties ────────────────────────────────────────
        public string BannerBoardName { get; }
        public string BannerPort { get; }
        public string BannerBoardTypeBadge { get; }

        /// <summary>
        /// Read live from the card; OnCardPropertyChanged raises the change notification by hand.
        /// </summary>
        public bool BannerIsConnected => _cardVm.IsConnected;

        /// <summary>
        /// NotifyPropertyChangedFor also raises BannerHasLabel, so the label's visibility follows
        /// every label change.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BannerHasLabel))]
        private string _bannerLabel = "";

        public bool BannerHasLabel => !string.IsNullOrWhiteSpace(BannerLabel);

        [ObservableProperty]
        private bool _isLoading = true;

        /// <summary>
        /// Emptied and refilled on every push, so rows are never updated in place.
        /// </summary>
        public ObservableCollection<PinRow> PinRows { get; } = new();

        public BoardInfoViewModel(BoardConnection connection, BoardCardViewModel cardVm)
        {
            _connection = connection;
            _cardVm = cardVm;
            _conflicts = connection.Conflicts;

            BannerBoardName = connection.Board.DisplayName;
            BannerPort = connection.Serial.PortName;
            BannerBoardTypeBadge = connection.Board.Id.ToUpperInvariant();
            // The backing field is set directly, so no change notification is raised during
            // construction.
            _bannerLabel = cardVm.Label;

            // Each subscription made here is removed in Cleanup; otherwise the service and the
            // card would keep this instance alive and keep calling it.
            _conflicts.PinClaimChanged += OnPinClaimChanged;
            _cardVm.PropertyChanged += OnCardPropertyChanged;
            HookPanelHandlers();
        }

        private void OnCardPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BoardCardViewModel.Label))
            {
                BannerLabel = _cardVm.Label;
            }
            else if (e.PropertyName == nameof(BoardCardViewModel.IsConnected))
            {
                OnPropertyChanged(nameof(BannerIsConnected));
            }
        }

        private void OnPinClaimChanged(int _, string __)
        {
            // Claim changes skip the timer and push at once, after switching to the UI thread;
            // without an Application nothing is scheduled.
            Application.Current?.Dispatcher.InvokeAsync(async () => await PushPinStatesAsync());
        }

        private void HookPanelHandlers()
        {
            // The DIO and analog panels may be absent from the connection, and each is hooked only
            // if present.
            if (_connection.Dio is { } dio)
            {
                dio.Pins.CollectionChanged += OnDioPinsCollectionChanged;
                foreach (var ps in dio.Pins)
                    ps.PropertyChanged += OnPinStatePropertyChanged;
            }

            if (_connection.Analog is { } analog)
            {
                analog.Channels.CollectionChanged += OnAnalogChannelsCollectionChanged;
                foreach (var ch in analog.Channels)
                    ch.PropertyChanged += OnAnalogChannelPropertyChanged;
            }
        }

        private void UnhookPanelHandlers()
        {
            if (_connection.Dio is { } dio)
            {
                dio.Pins.CollectionChanged -= OnDioPinsCollectionChanged;
                foreach (var ps in dio.Pins)
                    ps.PropertyChanged -= OnPinStatePropertyChanged;
            }

            if (_connection.Analog is { } analog)
            {
                analog.Channels.CollectionChanged -= OnAnalogChannelsCollectionChanged;
                foreach (var ch in analog.Channels)
                    ch.PropertyChanged -= OnAnalogChannelPropertyChanged;
            }
        }

        private void OnPinStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these properties change what a row shows, so other changes cause no refresh.
            if (e.PropertyName is nameof(PinState.IsOutput)
                or nameof(PinState.Value)
                or nameof(PinState.CustomLabel))
            {
                ScheduleRefresh();
            }
        }

        private void OnAnalogChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(AnalogChannelState.IsEnabled)
                or nameof(AnalogChannelState.CustomLabel))
            {
                ScheduleRefresh();
            }
        }

        private void OnDioPinsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Items in OldItems are unhooked and items in NewItems are hooked, so only pins
            // currently in the collection raise refreshes.
            if (e.OldItems != null)
                foreach (PinState ps in e.OldItems)
                    ps.PropertyChanged -= OnPinStatePropertyChanged;
            if (e.NewItems != null)
                foreach (PinState ps in e.NewItems)
                    ps.PropertyChanged += OnPinStatePropertyChanged;
            // A Reset event carries no item lists, so every current pin is re-hooked; removing the
            // handler first keeps a pin that was already hooked from getting a second
            // subscription.
            if (e.Action == NotifyCollectionChangedAction.Reset && _connection.Dio is { } d)
            {
                foreach (var ps in d.Pins)
                {
                    ps.PropertyChanged -= OnPinStatePropertyChanged;
                    ps.PropertyChanged += OnPinStatePropertyChanged;
                }
            }
            // Any structural change to the collection schedules a redraw.
            ScheduleRefresh();
        }

        private void OnAnalogChannelsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (AnalogChannelState ch in e.OldItems)
                    ch.PropertyChanged -= OnAnalogChannelPropertyChanged;
            if (e.NewItems != null)
                foreach (AnalogChannelState ch in e.NewItems)
                    ch.PropertyChanged += OnAnalogChannelPropertyChanged;
            // Uses the same reset handling as the DIO collection, applied to the analog channels.
            if (e.Action == NotifyCollectionChangedAction.Reset && _connection.Analog is { } a)
            {
                foreach (var ch in a.Channels)
                {
                    ch.PropertyChanged -= OnAnalogChannelPropertyChanged;
                    ch.PropertyChanged += OnAnalogChannelPropertyChanged;
                }
            }
            ScheduleRefresh();
        }

        private void ScheduleRefresh()
        {
            // PropertyChanged may fire on a background thread. DetermineState
            // reads Dio.Pins, a non-thread-safe ObservableCollection, so ensure
            // we're on the UI thread first.
            var dispatcher = Application.Current?.Dispatcher;
            // Without a running Application there is no dispatcher, and the refresh is dropped.
            if (dispatcher is null) return;
            if (!dispatcher.CheckAccess())
            {
                // Calls itself again on the UI thread so that the timer and the later collection
                // reads happen there.
                dispatcher.InvokeAsync(ScheduleRefresh);
                return;
            }

            // The timer is created once; its Tick handler stops it, so it fires once for each
            // burst of changes.
            if (_refreshDebounce == null)
            {
                _refreshDebounce = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100),
                };
                _refreshDebounce.Tick += async (_, _) =>
                {
                    _refreshDebounce.Stop();
                    await PushPinStatesAsync();
                };
            }
            // Restarting the timer resets the 100 ms wait; for example, three changes 30 ms apart
            // lead to one push about 100 ms after the last change.
            _refreshDebounce.Stop();
            _refreshDebounce.Start();
        }

        /// <summary>
        /// Initializes the WebView2 and loads the BoardInfoPage with the board layout.
        /// </summary>
        public async Task InitializeAsync(WebView2 webView)
        {
            try
            {
                // Stored before the awaits, but pushes stay blocked by _navComplete until the page
                // has loaded.
                _webView = webView;

                // Create environment with a writable user-data folder so WebView2
                // doesn't fall back to the EXE directory.
                string wvFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SolviLia", "WebView2");
                Directory.CreateDirectory(wvFolder);

                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: wvFolder,
                    options: null);
                // Ties the control to this environment; this must complete before CoreWebView2 can
                // be used below.
                await webView.EnsureCoreWebView2Async(env);

                // Load HTML
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Resources", "BoardInfo", "BoardInfoPage.html");

                // Turns the NavigationCompleted event into an awaitable task; the handler removes
                // itself, so only the first completion counts, whether or not it succeeded.
                var tcs = new TaskCompletionSource();
                void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    webView.NavigationCompleted -= OnNav;
                    _navComplete = true;
                    tcs.TrySetResult();
                }

                // Subscribed before navigating so that a quick completion is not missed.
                webView.NavigationCompleted += OnNav;

                string htmlContent = await File.ReadAllTextAsync(htmlPath);
                // The page is loaded from a string rather than a file address, after its text is
                // read asynchronously.
                webView.CoreWebView2.NavigateToString(htmlContent);

                await tcs.Task;

                // Push initial layout
                string boardId = _connection.Board.Id.ToLowerInvariant();
                // For example, a board id of "Uno" becomes "Boards/uno_layout.json" under the
                // application directory.
                string layoutPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Boards", boardId + "_layout.json");
                string json;
                if (File.Exists(layoutPath))
                    json = File.ReadAllText(layoutPath);
                else
                    json = System.Text.Json.JsonSerializer.Serialize(new { Board = boardId, Rows = Array.Empty<object>() }, _jsonOpts);
                // The JSON text is placed directly into the script as a JavaScript literal, so the
                // page must define initBoard.
                await _webView.ExecuteScriptAsync($"initBoard({json})");

                // Push initial pin states
                await PushPinStatesAsync();
            }
            finally
            {
                // Clearing the loading flag here hides the loading state even if setup failed.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Builds pin data from cached VMs and pushes it to the page script
        /// for the table and map rendering.
        /// </summary>
        private async Task PushPinStatesAsync()
        {
            // Called early by claim events or timer ticks, this does nothing until the page is
            // ready.
            if (_webView == null || !_navComplete) return;

            var data = BuildPinData();

            // Update ObservableCollection for binding
            PinRows.Clear();
            foreach (var row in data) PinRows.Add(row);

            // The page script reads camelCase property names.
            string json = System.Text.Json.JsonSerializer.Serialize(new
            {
                pins = data.Select(r => new
                {
                    id = r.Id,
                    number = r.Number,
                    state = r.State,
                    owner = r.Owner,
                    functions = r.Functions,
                    isPwm = r.IsPwm,
                    isReserved = r.IsReserved,
                    customLabel = r.CustomLabel,
                    value = r.State == "dio_out" && r.Value != null ? (r.Value.Value ? 1 : 0) : (int?)null,
                    pinType = r.State switch { "dio_in" => "in", "dio_out" => "out", _ => null }
                }).ToList()
            }, _jsonOpts);

            await _webView.ExecuteScriptAsync($"updatePins({json})");
        }

        /// <summary>Builds pin data from current ViewModels.</summary>
        private List<PinRow> BuildPinData()
        {
            var board = _connection.Board;
            var rows = new List<PinRow>();

            // Each named bus pin is looked up on the board; several names can point to the same
            // pin number and then share one list.
            var namedFunctions = new[] { "miso", "mosi", "sck", "ss", "sda", "scl" };
            var pinFunctionMap = new Dictionary<int, List<string>>();

            foreach (var func in namedFunctions)
            {
                int pin = board.GetNamedPin(func);
                // A negative result means the board has no pin for that function.
                if (pin < 0) continue;
                if (!pinFunctionMap.ContainsKey(pin))
                    pinFunctionMap[pin] = new List<string>();
                pinFunctionMap[pin].Add(func.ToUpperInvariant());
            }

            // Digital pins come first in the result; analog channels that are not also digital
            // pins follow.
            foreach (int pinNum in board.DigitalPins)
            {
                var owner = _conflicts.GetOwner(pinNum);
                bool isReserved = board.IsReservedPin(pinNum);
                bool isPwm = board.IsPwmPin(pinNum);
                string state = DetermineState(pinNum, owner, isReserved);

                var functions = new List<string>();
                if (pinFunctionMap.TryGetValue(pinNum, out var fnList))
                    functions.AddRange(fnList);
                if (isPwm) functions.Add("PWM");

                // Found by linear search; a missing panel or pin gives no label and no value.
                var ps = _connection.Dio?.Pins.FirstOrDefault(p => p.PinNumber == pinNum);
                string pinLabel = ps?.CustomLabel ?? "";
                // The level is reported only for pins that are both enabled and set to output.
                bool? val = ps is { IsEnabled: true, IsOutput: true } ? ps.Value : null;

                rows.Add(new PinRow
                {
                    Id = board.GetPinDisplayName(pinNum),
                    Number = pinNum,
                    State = state,
                    Owner = owner ?? "",
                    Functions = functions,
                    IsPwm = isPwm,
                    IsReserved = isReserved,
                    CustomLabel = pinLabel,
                    Value = val
                });
            }

            // An analog channel whose pin is also a digital pin is skipped, so the same pin is
            // never listed twice.
            var digitalPinSet = new HashSet<int>(board.DigitalPins);
            foreach (int ch in board.AnalogChannels)
            {
                string id = $"A{ch}";
                int arduinoPin = board.GetAnalogChannelPin(ch);
                bool isSharedWithDigital = arduinoPin >= 0 && digitalPinSet.Contains(arduinoPin);
                if (isSharedWithDigital) continue;

                var chState = _connection.Analog?.Channels.FirstOrDefault(c => c.ChannelNumber == ch);
                string pinLabel = chState?.CustomLabel ?? "";

                string state = "free";
                string owner = "";
                // A channel with no pin number cannot be claimed and stays "free" unless it is
                // enabled.
                if (arduinoPin >= 0)
                {
                    var analogOwner = _conflicts.GetOwner(arduinoPin);
                    owner = analogOwner ?? "";
                    state = DetermineState(arduinoPin, analogOwner, false);
                }
                // A claim takes priority; being enabled marks the channel "analog" only when
                // nothing else holds its pin.
                if (state == "free" && chState?.IsEnabled == true)
                {
                    state = "analog";
                    owner = "Analog";
                }

                // ADC is always listed first, followed by any bus functions on the channel's pin.
                var functions = new List<string> { "ADC" };
                if (arduinoPin >= 0 && pinFunctionMap.TryGetValue(arduinoPin, out var fnList))
                    functions.AddRange(fnList);

                rows.Add(new PinRow
                {
                    Id = id,
                    Number = ch,
                    State = state,
                    Owner = owner,
                    Functions = functions,
                    IsPwm = false,
                    IsReserved = false,
                    CustomLabel = pinLabel
                });
            }

            return rows;
        }

        private string DetermineState(int pinNum, string? owner, bool isReserved)
        {
            // Checks run in order: reserved beats any owner, and no owner means free.
            if (isReserved) return "reserved";
            if (owner == null) return "free";
            // Owners are matched by substring in this order, so an owner text containing both
            // "Digital" and "PWM" is classed as digital.
            if (owner.Contains("Digital"))
            {
                var pinState = _connection.Dio?.Pins.FirstOrDefault(p => p.PinNumber == pinNum);
                // Only a pin state marked as output gives "dio_out"; an input or a missing pin
                // state gives "dio_in".
                return pinState?.IsOutput == true ? "dio_out" : "dio_in";
            }
            if (owner.Contains("PWM")) return "pwm";
            if (owner.Contains("SPI")) return "spi";
            if (owner.Contains("I2C")) return "i2c";
            if (owner.Contains("Square")) return "sqw";
            if (owner.Contains("Analog")) return "analog";
            // An owner matching none of the known words is shown as a generic claim.
            return "claimed";
        }

        /// <summary>
        /// Called when the VM is no longer needed — unsubscribes from service events
        /// and releases cached subscriptions on dependent collections so the window
        /// doesn't stay wired to a VM instance that is about to be replaced when
        /// the user reopens the info window.
        /// </summary>
        public void Cleanup()
        {
            _conflicts.PinClaimChanged -= OnPinClaimChanged;
            _cardVm.PropertyChanged -= OnCardPropertyChanged;
            UnhookPanelHandlers();
            // Stopping the timer drops any refresh still waiting to fire.
            _refreshDebounce?.Stop();
            _refreshDebounce = null;
        }
    }
}
