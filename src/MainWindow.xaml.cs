/*
 * Runs a tabbed web browser window on WebView2. OnLoaded reads settings, bookmarks and history
 * through JsonStore, gets one shared browser environment, then opens the saved or default tabs
 * through NewTab and CreateWebViewAsync, which attach every per-tab handler. Each tab's requests
 * go through the ad blocker and a stream detector, and an injected script posts submitted logins
 * back to be offered for the vault, while completed navigations of the active tab feed history and
 * the autofill banner. Downloads, screenshots and media grabs all add items to one bound list, and
 * a timer puts idle tabs to sleep. Closing saves the session and history, disposes every view and
 * ends the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SwyftBrowser.Core;
using SwyftBrowser.Models;
using SwyftBrowser.Storage;
using SwyftBrowser.Vault;

namespace SwyftBrowser
{
    public partial class MainWindow : Window
    {
        // ---- Start page: home page, new-tab page, and where it goes when history is cleared ----
        private static string StartPageUri =>
            new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "startpage.html")).AbsoluteUri;

        // ---- Where screenshots and downloaded media are saved ----
        private static string DownloadsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // ---- Per-app settings, persisted in settings.json ----
        private sealed class AppSettings
        {
            // Clear cookies/cache/history every time the app closes. Default OFF so you stay logged in.
            public bool ClearOnExit { get; set; } = false;
            // Reopen whatever tabs were open when you last closed the app.
            public bool RestoreSession { get; set; } = true;
            // Built-in tracker/ad blocking on by default.
            public bool AdBlockEnabled { get; set; } = true;
            // Strict tracking prevention (more aggressive page tracker blocking), on by default.
            public bool StrictTracking { get; set; } = true;
            // Whether we've shown the one-time "try the password vault" hint yet.
            public bool VaultHintShown { get; set; } = false;
        }

        // ---- Session: the set of tab URLs to reopen at startup ----
        private sealed class SessionState
        {
            /// <summary>
            /// Filled by OnClosing with the tab URLs that are neither empty nor file: URLs, so tabs
            /// on the start page are left out. At startup each URL becomes a tab in list order, and
            /// an empty list gives a single start-page tab instead.
            /// </summary>
            public List<string> Urls { get; set; } = new();
        }

        // A tab is asleep after being inactive this long — its web view is destroyed
        // (page memory reclaimed) and recreated when you click the tab.
        private static readonly TimeSpan SleepAfter = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Created once in OnLoaded, and every tab's web view is built against it. If creating it
        /// throws, OnLoaded returns before any tab exists, so CreateWebViewAsync never runs with it
        /// null. The request handler also checks it, because a block response can only be made
        /// through it.
        /// </summary>
        private CoreWebView2Environment? _env;
        /// <summary>
        /// Kept in tab-strip order. CloseTab relies on this order to pick which neighbour becomes
        /// active, and OnClosing relies on it for the order of the saved session.
        /// </summary>
        private readonly List<BrowserTab> _tabs = new();
        /// <summary>
        /// Each tab's Border in TabStrip. AddChip adds the entry and CloseTab removes it;
        /// UpdateChip quietly ignores a tab with no entry.
        /// </summary>
        private readonly Dictionary<BrowserTab, Border> _chips = new();
        /// <summary>
        /// The one tab whose web view is shown. Only its events update the address bar, the nav
        /// buttons and history, and SleepIdleTabs never puts it to sleep.
        /// </summary>
        private BrowserTab? _active;

        /// <summary>
        /// Loaded in OnLoaded and saved after every add or remove in Star_Click.
        /// </summary>
        private List<Bookmark> _bookmarks = new();
        /// <summary>
        /// Newest first and capped at 2000 entries in OnNavigationCompleted. It is written to disk
        /// only on close (unless ClearOnExit is on) or when a clear action runs.
        /// </summary>
        private List<HistoryEntry> _history = new();
        /// <summary>
        /// Bound to DownloadsList in the constructor, with new items inserted at index 0 so the
        /// newest is on top. Because it is bound, changes from event callbacks are marshalled to
        /// the UI thread.
        /// </summary>
        private readonly ObservableCollection<DownloadItem> _downloads = new();

        /// <summary>
        /// Replaced by the loaded copy in OnLoaded. Every toggle writes the whole object back to
        /// settings.json at once.
        /// </summary>
        private AppSettings _settings = new();

        // ---- Password-vault integration ----
        private HashSet<string> _savedHostHashes = new();          // hashes of hosts with a saved login
        private VaultEntry? _autofillMatch;                         // entry currently offered for this page
        /// <summary>
        /// Set in OnLoaded when ClearOnExit is on. CreateWebViewAsync consumes it for the first web
        /// view created, because browsing data can only be cleared through a live CoreWebView2
        /// profile.
        /// </summary>
        private bool _pendingStartupClear;                          // wipe once, at startup, when ClearOnExit is on

        // ---- Save-to-vault prompt (captures a login when you submit a sign-in form) ----
        private static readonly JsonSerializerOptions CredJson = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The shape of the JSON that CredHookScript posts. It is read with case-insensitive
        /// matching, so the script's lower-case keys map to these properties.
        /// </summary>
        private sealed class CredMsg
        {
            /// <summary>
            /// Must equal "swyft-cred" or OnWebMessageReceived drops the message, which keeps any
            /// other web message away from the save banner.
            /// </summary>
            public string Type { get; set; } = "";
            public string Url { get; set; } = "";
            public string Username { get; set; } = "";
            public string Password { get; set; } = "";
        }

        // Watches web forms for a password and posts whatever's filled in BEFORE submit — so it
        // still works on sites that clear their fields after sign-in. Fires on submit and on
        // Enter while a password field has a value.
        private const string CredHookScript = @"
(function(){
  if(window.__swyftCredHook) return; window.__swyftCredHook=true;
  function grab(scope){
    try{
      var pw = scope.querySelector('input[type=password]');
      if(!pw || !pw.value) return;
      var user='';
      var cands = scope.querySelectorAll('input');
      for(var i=0;i<cands.length;i++){
        var el=cands[i];
        if(el.type==='password' || !el.value) continue;
        user=el.value;
        if(/user|email|login|mail|phone/i.test((el.name||'')+' '+(el.id||''))) break;
      }
      window.chrome.webview.postMessage(JSON.stringify(
        {type:'swyft-cred', url:location.href, username:user, password:pw.value}));
    }catch(e){}
  }
  document.addEventListener('submit', function(e){ if(e.target&&e.target.querySelectorAll) grab(e.target); }, true);
  document.addEventListener('keydown', function(e){
    if(e.key==='Enter'){ var pw=document.querySelector('input[type=password]');
      if(pw&&pw.value){ grab(pw.form||document); } }
  }, true);
})();";
        /// <summary>
        /// Holds one login at a time. A newer capture replaces it, and Save or Dismiss sets it back
        /// to null.
        /// </summary>
        private CredMsg? _pendingCred;                 // a login the hook captured, awaiting your Save/Dismiss
        /// <summary>
        /// Keys look like "host|user|password". HashSet.Add returns false for a key already
        /// present, so each exact login is offered once per run; the set is never cleared while the
        /// app is open.
        /// </summary>
        private readonly HashSet<string> _offeredCreds = new(); // host|user|pass already shown this session

        /// <summary>
        /// The real startup work needs awaits, so it is deferred to the Loaded handler; the
        /// constructor only wires the UI and the shortcuts.
        /// </summary>
        public MainWindow()
        {
            // Must run first so the named XAML elements such as DownloadsList exist before they
            // are used below.
            InitializeComponent();
            // Bound before anything is inserted, so every download or screenshot item shows up in
            // the panel.
            DownloadsList.ItemsSource = _downloads;
            TrySetWindowIcon();

            Loaded += OnLoaded;
            Closing += OnClosing;

            // Dispatcher.Invoke moves the counter update onto the UI thread, whichever thread the
            // blocker raises the event from.
            AdBlocker.BlockedCountChanged += count =>
                Dispatcher.Invoke(() => ShieldCount.Text = count.ToString());

            // Keyboard shortcuts.
            InputBindings.Add(new KeyBinding(new SimpleCommand(OpenFind), Key.F, ModifierKeys.Control));
            // The lambda starts NewTab and discards its Task, because SimpleCommand only accepts
            // an Action.
            InputBindings.Add(new KeyBinding(new SimpleCommand(() => NewTab(StartPageUri)), Key.T, ModifierKeys.Control));
            // Ctrl+W closes the current tab.
            InputBindings.Add(new KeyBinding(new SimpleCommand(() =>
            {
                // CloseTab closes the whole window when this was the last tab.
                if (_active != null) CloseTab(_active);
            }), Key.W, ModifierKeys.Control));
        }

        /// <summary>
        /// Any failure, such as a missing or unreadable icon file, is swallowed and the window
        /// keeps its default icon.
        /// </summary>
        private void TrySetWindowIcon()
        {
            try
            {
                var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "swyft.ico");
                if (File.Exists(ico))
                    Icon = BitmapFrame.Create(new Uri(ico), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }
        }

        /// <summary>
        /// The order of steps matters: settings load before the blocker and tracking options read
        /// them, and history is wiped before any tab can add to it. The environment must exist
        /// before the first NewTab call. It is async void because it is an event handler.
        /// </summary>
        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            _settings = JsonStore.Load("settings.json", new AppSettings());
            _bookmarks = JsonStore.Load("bookmarks.json", new List<Bookmark>());
            _history = JsonStore.Load("history.json", new List<HistoryEntry>());

            // Enabled is set from the saved setting before the list loads, so the blocker starts
            // in the state the user left it.
            AdBlocker.Enabled = _settings.AdBlockEnabled;
            AdBlocker.Load();
            RefreshShield();

            // Password vault: capture which sites already have a saved login, so the form hook and
            // autofill work from first load — no vault unlock needed just to know about the logins.
            _savedHostHashes = VaultService.ReadHostIndex();

            // Private-by-default: wipe previous session's cookies/cache/history up front.
            if (_settings.ClearOnExit)
            {
                // No web view exists yet, so the wipe is deferred to the first CreateWebViewAsync
                // call, which can reach the profile.
                _pendingStartupClear = true;   // the first new tab clears once when its WebView2 starts
                // Besides deferring the engine wipe, the in-app history list is emptied and saved
                // right away. This also empties any history.json written while the setting was
                // off.
                _history.Clear();
                JsonStore.Save("history.json", _history);
            }

            try
            {
                // If this throws, the window stays up with no tabs and no sleep timer, because the
                // method returns below.
                _env = await BrowserEnvironment.GetAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 runtime couldn't start. Install the Microsoft Edge WebView2 Runtime and reopen Swyft.\n\n" + ex.Message,
                    "Swyft Browser");
                return;
            }

            // Restore the previous session's tabs, or open a single fresh new-tab page.
            var session = _settings.RestoreSession ? JsonStore.Load("session.json", new SessionState()) : new SessionState();
            // When RestoreSession is off, a fresh SessionState with an empty list is used, so this
            // falls through to one start-page tab.
            if (session.Urls.Count > 0)
            {
                // Tabs open one after another, and each NewTab activates its own tab, so the last
                // saved URL ends up as the active tab.
                foreach (var u in session.Urls) await NewTab(u);
            }
            else
            {
                // Also the path taken when the saved session exists but holds no URLs.
                await NewTab(StartPageUri);
            }

            // Refresh the ad-block list in the background.
            _ = BlocklistUpdater.MaybeUpdateAsync();

            // Background tab management: every minute, sleep any tab that's been idle.
            var sweep = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // A DispatcherTimer ticks on the UI thread, so SleepIdleTabs can change WebHost
            // directly. With a 60-second tick and a 5-minute limit, an idle tab sleeps between 5
            // and 6 minutes after it was last activated.
            sweep.Tick += (_, _) => SleepIdleTabs();
            sweep.Start();

            // One-time nudge about the password vault, shown the first time the app launches — once
            // the app is idle so the UI has settled. Dismiss or open the vault; it won't come back.
            ShowVaultHintIfFirstRun();
        }

        /// <summary>
        /// The flag is saved before the popup opens, so the hint counts as shown even if the app
        /// closes first. ApplicationIdle priority delays opening the popup until the dispatcher has
        /// no more pressing work.
        /// </summary>
        private void ShowVaultHintIfFirstRun()
        {
            if (_settings.VaultHintShown) return;
            _settings.VaultHintShown = true;
            JsonStore.Save("settings.json", _settings);
            Dispatcher.BeginInvoke(new Action(() => VaultHintPopup.IsOpen = true), DispatcherPriority.ApplicationIdle);
        }

        private void VaultHintDismiss_Click(object sender, RoutedEventArgs e)
        {
            VaultHintPopup.IsOpen = false;
        }

        /// <summary>
        /// Saves the session and history, then tears everything down. The event is never cancelled,
        /// because the method ends by exiting the process.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            // Save the session (real URLs of normal tabs) for next launch.
            var urls = _tabs
                .Select(t => t.View?.CoreWebView2?.Source ?? t.Url)
                .Where(u => !string.IsNullOrEmpty(u) && !u.StartsWith("file:"))
                .ToList();
            // Written whether or not RestoreSession is on; that setting only decides whether the
            // file is read at startup.
            JsonStore.Save("session.json", new SessionState { Urls = urls });

            // Only persist history if we're NOT in clear-on-exit mode.
            if (!_settings.ClearOnExit)
                JsonStore.Save("history.json", _history);

            // Close every web view (ends renderers, releases file handles), then hard-exit the
            // process so we never leave lingering consoles or child processes behind.
            var rendererPids = new List<int>();
            // Process IDs are collected before any disposal, because CoreWebView2 can no longer be
            // read once its control is disposed.
            foreach (var t in _tabs)
            {
                try
                {
                    var core = t.View?.CoreWebView2;
                    // BrowserProcessId is the environment's browser process. Tabs that share an
                    // environment report the same ID, which is why the list is reduced with
                    // Distinct below.
                    if (core != null) rendererPids.Add((int)core.BrowserProcessId);
                }
                catch { }
            }
            foreach (var t in _tabs)
            {
                // The view is set to null even if Dispose throws, so no later code touches a
                // half-disposed control.
                try { t.View?.Dispose(); } catch { }
                t.View = null;
            }
            // Kill with entireProcessTree also ends that process's child processes.
            foreach (var pid in rendererPids.Distinct())
            {
                try
                {
                    var p = System.Diagnostics.Process.GetProcessById(pid);
                    // HasExited is checked because disposing the views may already have ended the
                    // process.
                    if (!p.HasExited) p.Kill(entireProcessTree: true);
                }
                catch { }
            }
            // Environment.Exit then ends the process at once, so nothing after this handler runs.
            try { System.Windows.Application.Current.Shutdown(); } catch { }
            Environment.Exit(0);
        }

        // ===================================================================
        //  TABS
        //  Each tab is a Border "chip" (like Firefox/Chrome) holding content + a ✕ button.
        //  Only the active tab's WebView2 is visible; idle tabs are put to sleep so many
        //  tabs don't all eat memory at once.
        // ===================================================================

        private async Task NewTab(string url)
        {
            // The chip is added before the web view is awaited, so the tab shows in the strip at
            // once. Activate runs only after the view exists.
            var tab = new BrowserTab { Url = url };
            _tabs.Add(tab);
            AddChip(tab);
            await CreateWebViewAsync(tab, url);
            Activate(tab);
        }

        private async Task CreateWebViewAsync(BrowserTab tab, string url)
        {
            // Created collapsed so it doesn't cover the active tab until Activate or WakeTab shows
            // it.
            var wv = new WebView2 { Visibility = Visibility.Collapsed };
            WebHost.Children.Add(wv);
            // Assigned before the await, so an Activate during initialisation sees a non-null view
            // and doesn't start WakeTab for this tab.
            tab.View = wv;

            await wv.EnsureCoreWebView2Async(_env);
            var core = wv.CoreWebView2;

            // Private-by-default configuration.
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            // Turning off the engine's own password saving and general autofill leaves the vault
            // banners as the only path for logins.
            core.Settings.IsPasswordAutosaveEnabled = false;   // never let the engine save passwords by itself; Swyft's vault does that, and only when you choose
            core.Settings.IsGeneralAutofillEnabled = false;
            // Strict stops page analytics/trackers (more aggressive than Edge's "Balanced").
            try
            {
                // The level is set on the profile, and any exception is swallowed, so tab creation
                // goes on without it.
                core.Profile.PreferredTrackingPreventionLevel = _settings.StrictTracking
                    ? CoreWebView2TrackingPreventionLevel.Strict
                    : CoreWebView2TrackingPreventionLevel.Balanced;
            }
            catch { }

            // First tab of this launch wipes the previous session when ClearOnExit is on.
            if (_pendingStartupClear)
            {
                // Reset before the await, so a second tab created while the clear is running
                // doesn't clear again.
                _pendingStartupClear = false;
                try { await core.Profile.ClearBrowsingDataAsync(); } catch { }
            }

            // Ad/tracker blocking.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // The "*" filter with All contexts sends every request of this view to
            // OnWebResourceRequested, including stream manifests loaded by scripts.
            core.WebResourceRequested += OnWebResourceRequested;

            // Capture login forms: a channel from page -> Swyft, and a hook that posts the
            // username/password when you submit a sign-in form. (JavaScript runs inside the page
            // and asks Swyft to offer to save the login — same idea as Firefox/Chrome save prompts.)
            core.Settings.IsWebMessageEnabled = true;
            // One handler is shared by all tabs. It takes the login's URL from the message's
            // source, not from which tab sent it.
            core.WebMessageReceived += OnWebMessageReceived;
            // Registered before Navigate below, so the hook is also present in the first document.
            // The script's own window.__swyftCredHook guard stops a second install in the same
            // window.
            try { await core.AddScriptToExecuteOnDocumentCreatedAsync(CredHookScript); } catch { }

            // The closure captures this tab, so each view updates only its own chip.
            core.DocumentTitleChanged += (_, _) =>
            {
                tab.Title = core.DocumentTitle;
                UpdateChip(tab);
            };
            core.SourceChanged += (_, _) =>
            {
                // Keeping Url current lets a sleeping tab reopen where it was and lets OnClosing
                // save it after its view is gone.
                tab.Url = core.Source;
                if (tab == _active) SyncAddress();
            };
            core.HistoryChanged += (_, _) =>
            {
                if (tab == _active) SyncNavButtons();
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Handled stops the engine from opening its own popup window; the URL opens as a
                // normal tab instead.
                e.Handled = true;
                _ = NewTab(e.Uri);
            };
            core.NavigationStarting += (_, _) =>
            {
                // The manifest set is meant to describe the page now shown, so it is emptied
                // whenever the active tab starts a new navigation.
                if (tab == _active) _seenManifests.Clear();
            };
            // Each tab's completions are routed with the tab itself, so OnNavigationCompleted can
            // ignore background tabs.
            core.NavigationCompleted += (_, e) => OnNavigationCompleted(tab, e);
            // DownloadStarting lets the engine carry on with its own download, and the handler
            // only tracks it.
            core.DownloadStarting += OnDownloadStarting;

            // Navigation starts only after every handler and the hook script are attached, so no
            // early event is missed.
            core.Navigate(url);
            tab.IsSleeping = false;
            // Also resets the idle clock for a freshly woken tab, so the next sweep doesn't put it
            // straight back to sleep.
            tab.LastActive = DateTime.UtcNow;
        }

        /// <summary>
        /// Makes a tab the one shown, then refreshes every chip, the address bar, the nav buttons
        /// and the banners. The banners are hidden because they belonged to the page of the
        /// previous tab.
        /// </summary>
        private void Activate(BrowserTab tab)
        {
            _active = tab;
            // Updating LastActive here is what keeps a recently viewed tab awake in SleepIdleTabs.
            tab.LastActive = DateTime.UtcNow;
            if (tab.IsSleeping || tab.View == null)
            {
                // The task is not awaited, so the address and chip refresh below run before the
                // view exists. SyncAddress then falls back to the tab's stored Url.
                _ = WakeTab(tab);   // sleeping tab: spin its web view back up (it reloads its page)
            }
            else
            {
                // Every other view is collapsed, so only one page is visible in WebHost.
                foreach (var t in _tabs)
                    if (t.View != null) t.View.Visibility = Visibility.Collapsed;
                tab.View.Visibility = Visibility.Visible;
            }

            // Refresh chip highlight styles.
            foreach (var kv in _chips)
                StyleChip(kv.Key, kv.Value);

            SyncAddress();
            SyncNavButtons();
            HideAutofill();
            HideSaveCred();
        }

        // Bring a sleeping tab back to life: rebuild its WebView2 at its last URL.
        private async Task WakeTab(BrowserTab tab)
        {
            tab.IsSleeping = false;   // its view is on the way: another click while it loads must not build a second one
            // A tab with no stored URL reopens on the start page.
            await CreateWebViewAsync(tab, string.IsNullOrEmpty(tab.Url) ? StartPageUri : tab.Url);
            // Hide all others, then show this one.
            foreach (var t in _tabs) if (t.View != null) t.View.Visibility = Visibility.Collapsed;
            // Checked again after the await, because CloseTab may have removed and cleared the
            // view while it was being built.
            if (tab.View != null) tab.View.Visibility = Visibility.Visible;
            // Clears the "z " prefix and the dimmed opacity that SleepIdleTabs gave the chip.
            UpdateChip(tab);
        }

        /// <summary>
        /// Disposes the tab's view and removes its chip, then picks a new active tab. Example with
        /// tabs A, B, C: closing active B at index 1 leaves [A, C], and Math.Min(1, 1) = 1
        /// activates C. Closing active C at index 2 gives Math.Min(2, 1) = 1, which activates B.
        /// </summary>
        private void CloseTab(BrowserTab tab)
        {
            var idx = _tabs.IndexOf(tab);
            // A tab not in the list, for example after a second click on its close button, is
            // ignored.
            if (idx < 0) return;

            if (tab.View != null)
            {
                // The view is taken out of WebHost before it is disposed, so the visual tree never
                // holds a disposed control.
                WebHost.Children.Remove(tab.View);
                tab.View.Dispose();
                tab.View = null;
            }
            if (_chips.TryGetValue(tab, out var chip))
            {
                TabStrip.Children.Remove(chip);
                _chips.Remove(tab);
            }
            _tabs.Remove(tab);

            if (_tabs.Count == 0)
            {
                // Closing the window runs OnClosing, which saves an empty session, so the next
                // launch opens the start page.
                Close();
                return;
            }
            if (_active == tab)
                Activate(_tabs[Math.Min(idx, _tabs.Count - 1)]);
        }

        // ---- Background tab management ----

        private void SleepIdleTabs()
        {
            // Skips the active tab, tabs that are already asleep and tabs without a view. Any
            // other tab idle for at least SleepAfter loses its view, and page state such as scroll
            // position is lost. Its URL survives in tab.Url, which WakeTab reloads.
            foreach (var t in _tabs)
            {
                if (t == _active || t.IsSleeping || t.View == null) continue;
                if (DateTime.UtcNow - t.LastActive < SleepAfter) continue;
                WebHost.Children.Remove(t.View);
                t.View.Dispose();
                t.View = null;
                t.IsSleeping = true;
                UpdateChip(t);
            }
        }

        /// <summary>
        /// Builds the tab's Border from a title and a close button in a DockPanel. The button is
        /// docked right and added first; the title is added last, so as the last child it fills the
        /// rest of the chip.
        /// </summary>
        private void AddChip(BrowserTab tab)
        {
            var title = new TextBlock
            {
                Text = tab.Title,
                FontSize = 12.5,
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // FindResource throws if the "IconBtn" style isn't defined in the window's resources.
            var close = new Button
            {
                Content = "✕",
                Width = 20,
                Height = 20,
                Margin = new Thickness(6, 0, 0, 0),
                Style = (Style)FindResource("IconBtn"),
                FontSize = 10,
            };
            close.Click += (_, _) => CloseTab(tab);

            var inner = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            inner.Children.Add(close);
            inner.Children.Add(title);

            var chip = new Border
            {
                Padding = new Thickness(12, 7, 8, 7),
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = inner,
            };
            chip.MouseLeftButtonUp += (_, _) => Activate(tab);

            _chips[tab] = chip;
            // Any property change the tab raises refreshes its chip's title and style.
            tab.PropertyChanged += (_, _) => UpdateChip(tab);

            // Insert before the trailing "+" button so new tabs appear next to it.
            int plusIndex = TabStrip.Children.Count - 1;
            // TabStrip's last child is taken to be the "+" button. Example: with [chip, +] the
            // count is 2, so the new chip goes in at index 1, just before "+". Math.Max keeps the
            // index at 0 for an empty strip instead of -1.
            TabStrip.Children.Insert(Math.Max(0, plusIndex), chip);
            StyleChip(tab, chip);
        }

        /// <summary>
        /// Rewrites the chip's title text and restyles it. A sleeping tab gets a "z " prefix and a
        /// blank title becomes "New tab", so a sleeping tab with no title reads "z New tab".
        /// </summary>
        private void UpdateChip(BrowserTab tab)
        {
            if (!_chips.TryGetValue(tab, out var chip)) return;
            if (chip.Child is DockPanel dp)
            {
                var tb = dp.Children.OfType<TextBlock>().FirstOrDefault();
                if (tb != null) tb.Text = (tab.IsSleeping ? "z " : "") + (string.IsNullOrWhiteSpace(tab.Title) ? "New tab" : tab.Title);
            }
            StyleChip(tab, chip);
        }

        private void StyleChip(BrowserTab tab, Border chip)
        {
            bool active = tab == _active;
            // The active chip uses the "Card" brush and every other chip uses "Bg".
            chip.Background = active ? (Brush)FindResource("Card") : (Brush)FindResource("Bg");
            // Sleeping tabs are drawn at 60% opacity.
            chip.Opacity = tab.IsSleeping ? 0.6 : 1;
        }

        // ===================================================================
        //  AD & TRACKER BLOCKING
        //  Intercept every resource request; cancel ones on our blocklist.
        // ===================================================================

        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Every exception is swallowed, so a URL that can't be parsed, or a blocker error,
            // lets the request go on unchanged.
            try
            {
                var uri = e.Request.Uri;

                // Detect HLS manifests (m3u8) as pages play them, so "get this video" works on
                // sites that keep the stream out of <video src> (Dailymotion, ok.ru, etc.).
                if (HlsDownloader.LooksLikeHls(uri))
                    _seenManifests.TryAdd(uri, 0);

                // Blocking is decided by host name alone. Uri.Host drops the port, so every port
                // on a listed host is blocked.
                if (AdBlocker.ShouldBlock(new Uri(uri).Host) && _env != null)
                {
                    // Setting Response makes the engine answer with this 403 and no body instead
                    // of sending the request.
                    e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked by Swyft", "");
                    AdBlocker.CountBlock();
                }
            }
            catch { /* malformed URL — let it through */ }
        }

        private void RefreshShield()
        {
            ShieldCount.Text = AdBlocker.BlockedCount.ToString();
            // A dimmed shield shows the blocker is off.
            ShieldChip.Opacity = AdBlocker.Enabled ? 1.0 : 0.45;
        }

        private void Shield_Click(object sender, MouseButtonEventArgs e)
        {
            // Flips the blocker, saves the new value and reloads the page so its resources are
            // requested again under the new state.
            AdBlocker.Enabled = !AdBlocker.Enabled;
            _settings.AdBlockEnabled = AdBlocker.Enabled;
            JsonStore.Save("settings.json", _settings);
            RefreshShield();
            _active?.View?.CoreWebView2?.Reload();  // apply immediately
        }

        // Record history when a (non-start) page loads, and try to fill saved credentials.
        private void OnNavigationCompleted(BrowserTab tab, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Background tabs are ignored, so their page loads never reach history or the autofill
            // banner.
            if (tab != _active) return;
            SyncNavButtons();
            var core = tab.View?.CoreWebView2;
            // Failed navigations are not recorded.
            if (core == null || !e.IsSuccess) return;
            var src = core.Source;
            // Local file pages, such as the start page, and about: pages are left out of history
            // and hide the banner instead.
            if (!src.StartsWith("file:") && !src.StartsWith("about:"))
            {
                // Touch is only called on an unlocked vault, so browsing never unlocks it.
                if (VaultSession.IsUnlocked) VaultSession.Touch();   // keep the vault alive while you browse
                _history.Insert(0, new HistoryEntry { Title = core.DocumentTitle, Url = src });
                // New entries go in at index 0 and the tail is cut off. Example: at 2001 entries,
                // RemoveRange(2000, 1) drops the single oldest visit.
                if (_history.Count > 2000) _history.RemoveRange(2000, _history.Count - 2000);
                OfferAutofill(src);
            }
            else
            {
                HideAutofill();
            }
        }

        // Looks up a saved login for this page — if the vault is already unlocked, offers to fill
        // it; otherwise just shows that you have one, so you can unlock + fill with one click.
        private void OfferAutofill(string url)
        {
            // Clears any earlier offer before deciding. A page can lead to a fill offer (vault
            // unlocked), an unlock offer (locked, but the host's hash is in the saved index) or
            // nothing.
            _autofillMatch = null;
            HideAutofill();

            string host;
            // A URL that can't be parsed gives no offer; the banner was already hidden above.
            try { host = VaultService.WithoutWww(new Uri(url).Host); } catch { return; }

            if (VaultSession.IsUnlocked)
            {
                // If several saved logins match the host, the first one in the vault's order is
                // offered.
                var match = VaultSession.Entries.FirstOrDefault(en => SameHost(en.Url, host));
                if (match == null) return;
                _autofillMatch = match;
                AutofillText.Text = $"Fill your saved login for {match.Site}?";
                AutofillBtn.Content = "Fill";
                AutofillBanner.Visibility = Visibility.Visible;
            }
            else if (_savedHostHashes.Contains(VaultService.HashHost(host)))
            {
                // This path needs no unlock, because it only checks the hashed host index read
                // from disk.
                AutofillText.Text = $"You have a saved login for {host}. Unlock your vault to fill it.";
                AutofillBtn.Content = "Unlock & fill";
                AutofillBanner.Visibility = Visibility.Visible;
            }
        }

        // Fill button: unlock the vault first if needed, then inject the login into the page.
        private async void AutofillFill_Click(object sender, RoutedEventArgs e)
        {
            // Unlocks the vault if needed, then finds the login for the current page and writes it
            // into the page's fields with a script.
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;

            if (!VaultSession.IsUnlocked)
            {
                // ShowDialog blocks until the vault window closes. The host index is re-read
                // because entries may have been added or removed in the window.
                new VaultWindow { Owner = this }.ShowDialog();
                _savedHostHashes = VaultService.ReadHostIndex();
                if (!VaultSession.IsUnlocked) return;   // cancelled
            }

            string host;
            // The host is taken again from the current page, not from when the banner appeared,
            // since the page may have changed since then.
            try { host = VaultService.WithoutWww(new Uri(core.Source).Host); } catch { HideAutofill(); return; }

            var entry = VaultSession.Entries.FirstOrDefault(en => SameHost(en.Url, host));
            if (entry == null) { HideAutofill(); return; }

            VaultSession.Touch();
            // JSON serialisation gives a quoted, escaped string literal, so quotes or backslashes
            // in the username or password keep the script intact.
            var u = JsonSerializer.Serialize(entry.Username);
            var p = JsonSerializer.Serialize(entry.Password);
            // The script fills the first password field on the page, then searches only in that
            // field's form, or the whole document if it has none. querySelector returns the first
            // element in document order that matches any of the listed selectors. Each fill fires
            // a bubbling input event, so page scripts that listen for input see the new value.
            var js = "(function(){var u=" + u + ",p=" + p + ";"
                   + "var pw=document.querySelector('input[type=password]');"
                   + "if(pw){pw.value=p;pw.dispatchEvent(new Event('input',{bubbles:true}));}"
                   + "var scope=(pw&&pw.form)?pw.form:document;"
                   + "var un=scope.querySelector('input[type=email],input[name*=user i],input[name*=email i],input[id*=user i],input[id*=email i],input[type=text]');"
                   + "if(un){un.value=u;un.dispatchEvent(new Event('input',{bubbles:true}));}"
                   + "})();";
            try { await core.ExecuteScriptAsync(js); } catch { }
            HideAutofill();
        }

        private void AutofillDismiss_Click(object sender, RoutedEventArgs e) => HideAutofill();

        private void HideAutofill() => AutofillBanner.Visibility = Visibility.Collapsed;

        // ---- Save-to-vault: capture a login when you submit a sign-in form, then offer to save it ----

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A message that can't be read as a string or parsed as JSON is dropped by the catch.
            try
            {
                var json = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(json)) return;
                var msg = JsonSerializer.Deserialize<CredMsg>(json, CredJson);
                // A password is required but the username may be empty, because the hook sends an
                // empty username when no other filled input exists.
                if (msg == null || msg.Type != "swyft-cred" || string.IsNullOrEmpty(msg.Password)) return;
                // The login belongs to the document that actually sent the message.
                msg.Url = e.Source ?? "";
                if (string.IsNullOrEmpty(msg.Url)) return;
                // Invoke runs the banner logic on the UI thread.
                Dispatcher.Invoke(() => OnCredentialCaptured(msg));
            }
            catch { }
        }

        // A login form was just submitted: decide whether to offer to save it.
        private void OnCredentialCaptured(CredMsg cred)
        {
            // Decides whether to show the save banner and what it says. A URL that can't be parsed
            // gives no banner.
            string host;
            try { host = VaultService.WithoutWww(new Uri(cred.Url).Host); } catch { return; }

            // Don't nag about a login we've already offered this session.
            var key = host + "|" + cred.Username + "|" + cred.Password;
            // Example: submitting the same user and password on the same host twice gives the same
            // key, so Add returns false the second time and no banner appears.
            if (!_offeredCreds.Add(key)) return;

            if (VaultSession.IsUnlocked)
            {
                // Already saved exactly as submitted? then nothing to do.
                if (VaultSession.Entries.Any(en => SameHost(en.Url, host) && en.Username == cred.Username && en.Password == cred.Password))
                    return;

                // The same host and username with a different password words the banner as an
                // update; SaveCred_Click then overwrites that entry.
                bool updating = VaultSession.Entries.Any(en => SameHost(en.Url, host) && en.Username == cred.Username);
                SaveCredText.Text = updating
                    ? $"Update the saved password for {host}?"
                    : $"Save this login for {host} to your vault?";
            }
            else
            {
                // A locked vault can't be checked for duplicates, so the prompt is shown with a
                // note instead.
                SaveCredText.Text = $"Save this login for {host}? (vault is locked)";
            }

            // The autofill banner is hidden so only one banner shows at a time.
            _pendingCred = cred;
            HideAutofill();
            SaveCredBanner.Visibility = Visibility.Visible;
        }

        // Save button: unlock the vault if needed, then upsert this login and persist.
        private void SaveCred_Click(object sender, RoutedEventArgs e)
        {
            var cred = _pendingCred;              // captured BEFORE any modal (which would clear the banner)
            // A Save click with nothing pending just hides the banner.
            if (cred == null) { HideSaveCred(); return; }

            if (!VaultSession.IsUnlocked)
            {
                new VaultWindow { Owner = this }.ShowDialog();
                if (!VaultSession.IsUnlocked)
                {
                    // Cancelled/failed to unlock. Keep the banner up so you can retry via Save.
                    MessageBox.Show("The vault is locked, so the login wasn't saved. Open the vault, set or enter your master password, then sign in again.",
                        "Swyft");
                    // _pendingCred is kept, so pressing Save again can retry after the vault is
                    // unlocked.
                    return;
                }
            }

            string host;
            // If the URL can't be parsed, the raw URL string is used as the host.
            try { host = VaultService.WithoutWww(new Uri(cred.Url).Host); } catch { host = cred.Url; }

            // Updates an entry matched on host and username, or adds a new one. An update changes
            // only the password and the Modified time; the entry's Site and Url stay as they were.
            var existing = VaultSession.Entries.FirstOrDefault(en => SameHost(en.Url, host) && en.Username == cred.Username);
            if (existing != null)
            {
                existing.Password = cred.Password;
                existing.Modified = DateTime.UtcNow;
            }
            else
            {
                // Site holds the bare host and Url the full page address; SameHost later matches
                // on the host taken from Url.
                VaultSession.Entries.Add(new VaultEntry { Site = host, Url = cred.Url, Username = cred.Username, Password = cred.Password });
            }
            VaultSession.Persist();
            // The host index is re-read after saving, so the locked-vault autofill offer includes
            // this host next time.
            _savedHostHashes = VaultService.ReadHostIndex();   // so autofill knows to offer next time

            _pendingCred = null;
            HideSaveCred();
            // A login with an empty username is reported by host alone.
            var who = string.IsNullOrEmpty(cred.Username) ? host : $"{cred.Username} · {host}";
            MessageBox.Show("Saved to your vault: " + who, "Swyft");
        }

        private void SaveCredDismiss_Click(object sender, RoutedEventArgs e)
        {
            _pendingCred = null;
            HideSaveCred();
        }

        private void HideSaveCred() => SaveCredBanner.Visibility = Visibility.Collapsed;

        // Match a vault entry's URL/site to a page host (ignoring a leading www.).
        private static bool SameHost(string entryUrl, string host)
        {
            // A blank entry URL, or one VaultService.HostOf can't read (null), never matches.
            // Hosts are compared without regard to case.
            if (string.IsNullOrWhiteSpace(entryUrl)) return false;
            return VaultService.HostOf(entryUrl)?.Equals(host, StringComparison.OrdinalIgnoreCase) == true;
        }

        private void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            // Offers a small menu for a visible-area or full-page capture of the active tab.
            if (_active?.View?.CoreWebView2 == null) return;

            // Quick menu: just what's on screen, or the entire scrolling page.
            var menu = new ContextMenu();
            var visible = new MenuItem { Header = "Screenshot visible area" };
            // The capture task is discarded, because CaptureAsync reports its own failures in a
            // message box.
            visible.Click += (_, _) => _ = CaptureAsync(fullPage: false);
            var full = new MenuItem { Header = "Screenshot full page (entire website)" };
            full.Click += (_, _) => _ = CaptureAsync(fullPage: true);
            menu.Items.Add(visible);
            menu.Items.Add(full);
            menu.PlacementTarget = BtnShot;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Saves a PNG to the Downloads folder as swyft_{host}_{yyyyMMdd_HHmmss}.png, with _full
        /// added for a whole-page capture, then lists it as a completed download.
        /// </summary>
        private async Task CaptureAsync(bool fullPage)
        {
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;

            var dir = DownloadsFolder;
            Directory.CreateDirectory(dir);

            string host;
            try { host = VaultService.WithoutWww(new Uri(core.Source).Host); }
            catch { host = "page"; }
            // The host, or "page" when it can't be read, has file-name characters that aren't
            // allowed replaced with '_'.
            foreach (var c in Path.GetInvalidFileNameChars()) host = host.Replace(c, '_');

            var file = Path.Combine(dir, $"swyft_{host}_{DateTime.Now:yyyyMMdd_HHmmss}" + (fullPage ? "_full" : "") + ".png");

            try
            {
                byte[] png;
                if (fullPage)
                {
                    try
                    {
                        // The whole-page path uses DevTools calls; if any of them throws, the
                        // catch below falls back to a visible-area capture.
                        png = await CaptureFullPageAsync(core);
                    }
                    catch
                    {
                        using var ms = new MemoryStream();
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                        png = ms.ToArray();
                    }
                }
                else
                {
                    using var ms = new MemoryStream();
                    await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                    png = ms.ToArray();
                }
                await File.WriteAllBytesAsync(file, png);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Screenshot failed: " + ex.Message, "Swyft");
                return;
            }

            // The file is listed as a finished download so it can be opened from the panel like
            // any other.
            var item = new DownloadItem { FileName = Path.GetFileName(file), FullPath = file, Uri = core.Source, State = DownloadState.Completed };
            try
            {
                // If reading the size fails, the sizes stay at their defaults.
                var size = new FileInfo(file).Length;
                item.TotalBytes = size;
                item.BytesReceived = size;
            }
            catch { }
            _downloads.Insert(0, item);
            DownloadsEmpty.Visibility = Visibility.Collapsed;
            ShowDownloads(true);
        }

        // Captures the entire scrolling page: asks the page how big it is, then renders the
        // full surface (capped so enormous pages don't blow up memory).
        private static async Task<byte[]> CaptureFullPageAsync(CoreWebView2 core)
        {
            // Page.getLayoutMetrics is a DevTools Protocol call. Newer versions report the size in
            // cssContentSize and older ones only in contentSize, so both are tried.
            var metricsJson = await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}");
            using var metricsDoc = JsonDocument.Parse(metricsJson);
            var root = metricsDoc.RootElement;

            double width, height;
            if (root.TryGetProperty("cssContentSize", out var css))
            {
                width = css.GetProperty("width").GetDouble();
                height = css.GetProperty("height").GetDouble();
            }
            else
            {
                var cs = root.GetProperty("contentSize");
                width = cs.GetProperty("width").GetDouble();
                height = cs.GetProperty("height").GetDouble();
            }
            // Each side is clamped to between 1 and 30000 pixels. Example: a page 120000 pixels
            // tall is captured at 30000.
            width = Math.Min(Math.Max(width, 1), 30000);
            height = Math.Min(Math.Max(height, 1), 30000);

            // captureBeyondViewport lets the clip reach past the visible viewport, and scale 1
            // keeps one image pixel per CSS pixel.
            var args = new
            {
                format = "png",
                captureBeyondViewport = true,
                clip = new { x = 0.0, y = 0.0, width, height, scale = 1.0 },
            };
            var resultJson = await core.CallDevToolsProtocolMethodAsync(
                "Page.captureScreenshot", JsonSerializer.Serialize(args));
            using var doc = JsonDocument.Parse(resultJson);
            // The protocol returns the image as base64 text in "data", which is decoded to the PNG
            // bytes.
            var data = doc.RootElement.GetProperty("data").GetString() ?? "";
            return Convert.FromBase64String(data);
        }

        private void DownloadItem_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens a finished file with its default app. If the file is gone, it runs
            // explorer.exe with /select on the recorded path instead.
            if ((sender as FrameworkElement)?.DataContext is not DownloadItem item) return;
            if (string.IsNullOrEmpty(item.FullPath)) return;
            try
            {
                if (File.Exists(item.FullPath))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.FullPath) { UseShellExecute = true });
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{item.FullPath}\""));
            }
            catch { }
        }

        // ===================================================================
        //  DOWNLOADS
        //  WebView2 raises DownloadStarting for anything not previewable in-browser
        //  (PDF, zip, exe, etc.). We track each one in the Downloads panel with live progress.
        // ===================================================================

        private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            // Only tracks the engine's own download, and the engine still chooses where the file
            // goes. An unknown total size is stored as 0.
            var op = e.DownloadOperation;
            var item = new DownloadItem
            {
                FileName = Path.GetFileName(e.ResultFilePath),
                FullPath = e.ResultFilePath,
                Uri = op.Uri,
                TotalBytes = (long)(op.TotalBytesToReceive ?? 0),
            };

            // The bound collection is changed only on the UI thread.
            Dispatcher.Invoke(() =>
            {
                _downloads.Insert(0, item);
                DownloadsEmpty.Visibility = Visibility.Collapsed;
                ShowDownloads(true);
            });

            op.BytesReceivedChanged += (_, _) =>
                Dispatcher.Invoke(() => item.BytesReceived = op.BytesReceived);
            // Every engine state other than InProgress or Completed is shown as Interrupted.
            op.StateChanged += (_, _) =>
                Dispatcher.Invoke(() => item.State = op.State switch
                {
                    CoreWebView2DownloadState.InProgress => DownloadState.InProgress,
                    CoreWebView2DownloadState.Completed => DownloadState.Completed,
                    _ => DownloadState.Interrupted,
                });
        }

        private void Downloads_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar button toggles the popup.
            ShowDownloads(!DownloadsPopup.IsOpen);
        }

        private void ShowDownloads(bool show)
        {
            DownloadsPopup.IsOpen = show;
            // ShowDownloads also refreshes the empty-list placeholder, so callers that add items
            // can rely on it.
            DownloadsEmpty.Visibility = _downloads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearDownloads_Click(object sender, RoutedEventArgs e)
        {
            // The list is walked from the end, so RemoveAt doesn't shift items not yet checked.
            // Downloads still in progress are kept.
            for (int i = _downloads.Count - 1; i >= 0; i--)
                if (_downloads[i].State != DownloadState.InProgress)
                    _downloads.RemoveAt(i);
            DownloadsEmpty.Visibility = _downloads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===================================================================
        //  DOWNLOAD VIDEO
        // ===================================================================

        // HLS manifests seen on the current page.
        private readonly ConcurrentDictionary<string, byte> _seenManifests = new();

        /// <summary>
        /// Collects media URLs from the page's video and audio elements and adds the stream
        /// manifests seen on the network. It starts one download per URL, or hands the page to
        /// StartYtDlpAsync when nothing usable turns up.
        /// </summary>
        private async void GrabMedia_Click(object sender, RoutedEventArgs e)
        {
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;
            ShowDownloads(true);

            // Combine: the page's video/audio sources and the manifests seen on the network.
            var urls = new List<string>();
            try
            {
                var raw = await core.ExecuteScriptAsync(
                    "JSON.stringify(Array.from(document.querySelectorAll('video,audio')).flatMap(function(m){var a=[];var s=m.currentSrc||m.src;if(s)a.push(s);m.querySelectorAll('source').forEach(function(o){if(o.src)a.push(o.src);});return a;}))");
                // ExecuteScriptAsync returns its result as JSON, and the script itself returns a
                // JSON string, so two passes are needed. The first gives the inner string and the
                // second the list. A script failure leaves the list empty.
                urls = JsonSerializer.Deserialize<List<string>>(JsonSerializer.Deserialize<string>(raw) ?? "[]") ?? new List<string>();
            }
            catch { }

            // Only http and https URLs are kept, so blob: and data: sources are dropped.
            var candidates = urls.Where(u => u.StartsWith("http://") || u.StartsWith("https://")).ToList();
            candidates.AddRange(_seenManifests.Keys);   // manifests seen by the resource-request filter
            var all = candidates.Distinct().ToList();

            // HLS streams (.m3u8): up to four of them.
            var hls = all.Where(HlsDownloader.LooksLikeHls).Distinct().Take(4).ToList();
            // Plain progressive files: the direct-file path.
            var direct = all.Where(u => !HlsDownloader.LooksLikeHls(u)).ToList();

            // Only when neither a stream nor a direct file was found does the page URL go to the
            // other downloader.
            if (hls.Count == 0 && direct.Count == 0)
            {
                // No stream URL: hand off to yt-dlp, which resolves the page with its cookies like a browser.
                await StartYtDlpAsync(core.Source, core);
                return;
            }

            var pageUrl = core.Source;
            // Each download runs on its own without being awaited, and writes its result or
            // failure into its own list item.
            foreach (var u in hls) _ = DownloadHlsAsync(u, pageUrl, core);
            foreach (var u in direct) _ = DownloadDirectAsync(u, pageUrl, core);
        }

        // Downloads the current page's video via yt-dlp, with the page's cookies.
        private async void YtDlp_Click(object sender, RoutedEventArgs e)
        {
            // Runs the yt-dlp download for the active page directly, skipping the media scan.
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;
            await StartYtDlpAsync(core.Source, core);
        }

        /// <summary>
        /// Refuses an empty page URL or a local file page, then passes the page's cookies as one
        /// header string, for example "a=1; b=2", to YtDlp.DownloadAsync and tracks progress in one
        /// list item.
        /// </summary>
        private async Task StartYtDlpAsync(string pageUrl, CoreWebView2 core)
        {
            if (string.IsNullOrEmpty(pageUrl) || pageUrl.StartsWith("file:"))
            {
                MessageBox.Show("Open the video's page first, then download.", "Swyft");
                return;
            }
            ShowDownloads(true);

            // Pass the page's cookies so yt-dlp can authenticate (Facebook).
            string cookieHeader = "";
            try
            {
                var cookies = await core.CookieManager.GetCookiesAsync(pageUrl);
                cookieHeader = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
            }
            catch { }

            var item = new DownloadItem { FileName = "Starting video download…", Uri = pageUrl, State = DownloadState.InProgress };
            _downloads.Insert(0, item);
            DownloadsEmpty.Visibility = Visibility.Collapsed;

            // Progress<T> posts its callbacks to the synchronisation context it was created on,
            // here the UI thread. A percentage of zero or more is shown on a 0–100 scale: 42.7
            // sets BytesReceived to 42 and the label to "42.7%". Otherwise only lines starting
            // "Setting up" change the label.
            var progress = new Progress<(double pct, string rawLine)>(p =>
            {
                if (p.pct >= 0) { item.TotalBytes = 100; item.BytesReceived = (long)p.pct; item.FileName = $"Downloading video… {p.pct:0.#}%"; }
                else if (!string.IsNullOrEmpty(p.rawLine) && p.rawLine.StartsWith("Setting up")) item.FileName = p.rawLine;
            });

            try
            {
                var path = await YtDlp.DownloadAsync(pageUrl, DownloadsFolder, cookieHeader, progress);
                item.FullPath = path;
                item.FileName = Path.GetFileName(path);
                // TotalBytes 0 makes the item show as ready rather than as a percentage.
                item.TotalBytes = 0; // show ready, not percent
                item.State = DownloadState.Completed;
            }
            catch (Exception x)
            {
                item.State = DownloadState.Interrupted;
                // The "ERROR:" prefix is removed and the text is cut to 80 characters plus an
                // ellipsis, so it fits in the list.
                var msg = x.Message.Replace("ERROR:", "").Trim();
                if (msg.Length > 80) msg = msg.Substring(0, 80) + "…";
                item.FileName = "Video download failed: " + msg;
            }
        }

        // Download an HLS stream.
        private async Task DownloadHlsAsync(string url, string pageUrl, CoreWebView2 core)
        {
            // Cookies are read for the manifest URL itself, not for the page that played it.
            string cookieHeader = "";
            try
            {
                var cookies = await core.CookieManager.GetCookiesAsync(url);
                cookieHeader = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
            }
            catch { }

            string ua = "";
            try { ua = core.Settings.UserAgent; } catch { }

            var item = new DownloadItem { FileName = "Preparing stream…", Uri = url, State = DownloadState.InProgress };
            _downloads.Insert(0, item);
            DownloadsEmpty.Visibility = Visibility.Collapsed;
            ShowDownloads(true);

            // Each report can change the label and sets both byte counts, so the item follows
            // whatever HlsDownloader reports.
            var progress = new Progress<(long received, long total, string status)>(p =>
            {
                if (!string.IsNullOrEmpty(p.status)) item.FileName = p.status;
                item.TotalBytes = p.total;
                item.BytesReceived = p.received;
            });

            try
            {
                var path = await HlsDownloader.DownloadAsync(url, cookieHeader, ua, pageUrl, DownloadsFolder, progress);
                item.FullPath = path;
                item.FileName = Path.GetFileName(path);
                item.State = DownloadState.Completed;
            }
            catch (Exception x)
            {
                item.State = DownloadState.Interrupted;
                // Messages longer than 60 characters are cut there and end with an ellipsis.
                var msg = x.Message.Length > 60 ? x.Message.Substring(0, 60) + "…" : x.Message;
                item.FileName = "Stream failed: " + msg;
            }
        }

        private async Task DownloadDirectAsync(string url, string pageUrl, CoreWebView2 core)
        {
            // The target name is fixed before the download starts, and UniquePath keeps an
            // existing file from being reused.
            var dest = UniquePath(Path.Combine(DownloadsFolder, FileNameFromUrl(url)));
            var item = new DownloadItem { FileName = Path.GetFileName(dest), FullPath = dest, Uri = url };
            Dispatcher.Invoke(() => { _downloads.Insert(0, item); DownloadsEmpty.Visibility = Visibility.Collapsed; });

            try
            {
                string cookieHeader = "";
                try
                {
                    var cookies = await core.CookieManager.GetCookiesAsync(url);
                    cookieHeader = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
                }
                catch { }

                // With UseCookies off the handler sends the hand-built Cookie header as it is.
                // Redirects are followed.
                using var handler = new System.Net.Http.HttpClientHandler { UseCookies = false, AllowAutoRedirect = true };
                using var http = new System.Net.Http.HttpClient(handler);
                // The web view's user agent and the page as Referer are sent too. A header that
                // fails to parse is skipped rather than ending the download.
                try { http.DefaultRequestHeaders.UserAgent.ParseAdd(core.Settings.UserAgent); } catch { }
                if (cookieHeader.Length > 0) http.DefaultRequestHeaders.Add("Cookie", cookieHeader);
                try { http.DefaultRequestHeaders.Referrer = new Uri(pageUrl); } catch { }

                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being held in memory.
                using var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                // A status outside 2xx throws here, and the catch below marks the item
                // Interrupted.
                resp.EnsureSuccessStatusCode();
                // A response with no Content-Length leaves the total at 0.
                Dispatcher.Invoke(() => item.TotalBytes = resp.Content.Headers.ContentLength ?? 0);

                Directory.CreateDirectory(DownloadsFolder);
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var fs = File.Create(dest);
                var buf = new byte[81920];
                long total = 0, lastReported = 0;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    total += n;
                    // The UI is updated at most once per 512 KiB written. Example: a 3 MiB file
                    // gives six updates in the loop, and the final count is set after it.
                    if (total - lastReported >= 512 * 1024)
                    {
                        lastReported = total;
                        // Captures the current count, so the value handed to the UI is the one
                        // reached at this point.
                        var snapshot = total;
                        Dispatcher.Invoke(() => item.BytesReceived = snapshot);
                    }
                }
                var done = total;
                Dispatcher.Invoke(() => { item.BytesReceived = done; item.State = DownloadState.Completed; });
            }
            catch
            {
                Dispatcher.Invoke(() => item.State = DownloadState.Interrupted);
            }
        }

        /// <summary>
        /// Uses the last path segment of the URL as the file name. A segment without a dot, such as
        /// ".../stream", becomes "media_HHmmss.mp4" from the current time, and so does a URL that
        /// can't be parsed. Characters not allowed in file names become '_'.
        /// </summary>
        private static string FileNameFromUrl(string url)
        {
            try
            {
                var u = new Uri(url);
                var name = Path.GetFileName(u.LocalPath);
                if (string.IsNullOrWhiteSpace(name) || !name.Contains('.'))
                    name = "media_" + DateTime.Now.ToString("HHmmss") + ".mp4";
                foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                return name;
            }
            catch { return "media_" + DateTime.Now.ToString("HHmmss") + ".mp4"; }
        }

        /// <summary>
        /// Adds " (1)", " (2)" and so on before the extension until the name is free; for example
        /// "clip.mp4" becomes "clip (1).mp4". After 999 taken names it returns the original path.
        /// </summary>
        private static string UniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            var dir = Path.GetDirectoryName(path)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 1; i < 1000; i++)
            {
                var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
                if (!File.Exists(candidate)) return candidate;
            }
            return path;
        }

        // ===================================================================
        //  BOOKMARKS / FIND
        // ===================================================================

        private void Star_Click(object sender, RoutedEventArgs e)
        {
            // Toggles a bookmark for the current page and saves the list. Local file pages and
            // pages without a URL are ignored.
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;
            var url = core.Source;
            if (string.IsNullOrEmpty(url) || url.StartsWith("file:")) return;

            if (_bookmarks.Any(b => b.Url == url))
            {
                // Removes every bookmark with this URL, so duplicates go as well.
                _bookmarks.RemoveAll(b => b.Url == url);
                BtnStar.Content = "\uE734";
            }
            else
            {
                // A page with a blank title is bookmarked under its URL.
                _bookmarks.Add(new Bookmark { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? url : core.DocumentTitle, Url = url });
                BtnStar.Content = "\uE735";
            }
            JsonStore.Save("bookmarks.json", _bookmarks);
        }

        private void OpenFind()
        {
            // Shows the find bar and moves focus into its box, so typing starts a search at once.
            FindBar.Visibility = Visibility.Visible;
            FindBox.Focus();
        }

        private void FindClose_Click(object sender, RoutedEventArgs e) => FindBar.Visibility = Visibility.Collapsed;

        private void Find_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) DoFind();
        }

        private void FindNext_Click(object sender, RoutedEventArgs e) => DoFind();

        private async void DoFind()
        {
            var core = _active?.View?.CoreWebView2;
            if (core == null || string.IsNullOrEmpty(FindBox.Text)) return;
            // The search text becomes a JSON string literal, so quotes in it don't break the
            // script.
            var q = JsonSerializer.Serialize(FindBox.Text);
            // window.find starts at the current selection, so each call moves on to the next
            // match.
            try { await core.ExecuteScriptAsync($"window.find({q})"); } catch { }
        }

        // ===================================================================
        //  NAVIGATION BAR
        // ===================================================================

        private void Address_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            var raw = AddressBar.Text.Trim();
            if (raw.Length == 0) return;
            string url;
            if (raw.StartsWith("http://") || raw.StartsWith("https://")) url = raw;
            else if (raw.Contains('.') && !raw.Contains(' ')) url = "https://" + raw;
            else url = "https://duckduckgo.com/?q=" + Uri.EscapeDataString(raw);
            Navigate(url);
        }

        // Clicking into the address bar selects all so you can just start typing.
        // WPF only fires SelectAll reliably on GotKeyboardFocus, and a mouse click fires
        // GotFocus *before* it fully activates — so the first click just focuses the bar.
        private void AddressBar_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Selecting everything on keyboard focus lets new text replace the old address.
            AddressBar.SelectAll();
        }

        private void AddressBar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only take over on the first click that focuses the bar; let normal clicks
            // (placing the caret) work once it already has focus.
            if (!AddressBar.IsKeyboardFocusWithin)
            {
                // Handling the first click stops it from placing the caret, which would undo the
                // SelectAll that GotKeyboardFocus runs.
                e.Handled = true;
                AddressBar.Focus();
            }
        }

        private void Navigate(string url)
        {
            var core = _active?.View?.CoreWebView2;
            // Navigates the active tab's live view. Without a view the URL is only stored on the
            // tab, and WakeTab loads it when the view is rebuilt.
            if (core != null) core.Navigate(url);
            else
            {
                // Sleeping/no view yet: remember the URL; WakeTab will load it.
                if (_active != null) _active.Url = url;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            var core = _active?.View?.CoreWebView2;
            // GoBack and GoForward are only called when the engine allows them, so a click on a
            // stale button does nothing.
            if (core?.CanGoBack == true) core.GoBack();
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            var core = _active?.View?.CoreWebView2;
            if (core?.CanGoForward == true) core.GoForward();
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => _active?.View?.CoreWebView2?.Reload();

        private void Home_Click(object sender, RoutedEventArgs e) => Navigate(StartPageUri);

        private async void NewTab_Click(object sender, RoutedEventArgs e) => await NewTab(StartPageUri);

        private void SyncAddress()
        {
            // Uses the live page address, or the stored URL when the tab has no view. A file:
            // address shows an empty bar, and the star glyph follows whether the URL is
            // bookmarked.
            var url = _active?.View?.CoreWebView2?.Source ?? _active?.Url ?? "";
            AddressBar.Text = url.StartsWith("file:") ? "" : url;
            BtnStar.Content = !string.IsNullOrEmpty(url) && _bookmarks.Any(b => b.Url == url) ? "\uE735" : "\uE734";
        }

        private void SyncNavButtons()
        {
            var core = _active?.View?.CoreWebView2;
            // With no live view both buttons are disabled.
            BtnBack.IsEnabled = core?.CanGoBack ?? false;
            BtnFwd.IsEnabled = core?.CanGoForward ?? false;
        }

        // ===================================================================
        //  MENU
        // ===================================================================

        private void Vault_Click(object sender, RoutedEventArgs e)
        {
            // Closes the hint, opens the vault window, then re-reads the host index and recomputes
            // the offer for the current page, since the dialog may have unlocked the vault or
            // changed entries.
            VaultHintPopup.IsOpen = false;            // if they found it themselves, don't need the hint
            new VaultWindow { Owner = this }.ShowDialog();
            _savedHostHashes = VaultService.ReadHostIndex();     // refresh after add/edit/delete
            // If you unlocked the vault with this page open, the password is now offered.
            var core = _active?.View?.CoreWebView2;
            if (core != null) OfferAutofill(core.Source);
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so the bookmark list and the checkboxes always
            // show the current state.
            var menu = new ContextMenu();

            // Bookmarks
            var bm = new MenuItem { Header = "Bookmarks" };
            var add = new MenuItem { Header = "Bookmark this page" };
            // This calls the same toggle as the star button, so on a page that is already
            // bookmarked it removes the bookmark.
            add.Click += (_, _) => Star_Click(this, new RoutedEventArgs());
            bm.Items.Add(add);
            if (_bookmarks.Count > 0)
            {
                bm.Items.Add(new Separator());
                // Bookmarks are stored in the order added, so reversing shows the 50 most recent
                // first.
                foreach (var b in _bookmarks.AsEnumerable().Reverse().Take(50))
                {
                    // Titles longer than 46 characters are cut to 46 with an ellipsis, and the
                    // full URL is shown as the tooltip.
                    var item = new MenuItem { Header = b.Title.Length > 46 ? b.Title[..46] + "…" : b.Title, ToolTip = b.Url };
                    var target = b.Url;
                    item.Click += (_, _) => Navigate(target);
                    bm.Items.Add(item);
                }
            }
            menu.Items.Add(bm);

            // History
            var hist = new MenuItem { Header = "History" };
            hist.Click += (_, _) => ShowHistoryPage();
            menu.Items.Add(hist);
            var clearHist = new MenuItem { Header = "Clear history" };
            clearHist.Click += (_, _) =>
            {
                // Clears only the app's own history list, not cookies or cache.
                _history.Clear();
                JsonStore.Save("history.json", _history);
                MessageBox.Show("History cleared.", "Swyft");
            };
            menu.Items.Add(clearHist);
            menu.Items.Add(new Separator());

            // Privacy submenu
            var privacy = new MenuItem { Header = "Privacy" };
            var clearNow = new MenuItem { Header = "Clear browsing data now (cookies, cache, history)" };
            // Empties the history list, then clears the engine's data through the active view's
            // profile. With no live view, only the list is cleared.
            clearNow.Click += async (_, _) =>
            {
                _history.Clear();
                JsonStore.Save("history.json", _history);
                var core = _active?.View?.CoreWebView2;
                if (core != null)
                {
                    try { await core.Profile.ClearBrowsingDataAsync(); } catch { }
                }
                MessageBox.Show("Browsing data cleared.", "Swyft");
            };
            privacy.Items.Add(clearNow);

            var clearExit = new MenuItem { Header = "Auto-clear data when I close Swyft", IsCheckable = true, IsChecked = _settings.ClearOnExit };
            clearExit.Click += (_, _) =>
            {
                // Only saved here. It takes effect through OnClosing and the next OnLoaded.
                _settings.ClearOnExit = clearExit.IsChecked;
                JsonStore.Save("settings.json", _settings);
            };
            privacy.Items.Add(clearExit);

            var strict = new MenuItem { Header = "Strict tracking prevention", IsCheckable = true, IsChecked = _settings.StrictTracking };
            strict.Click += (_, _) =>
            {
                _settings.StrictTracking = strict.IsChecked;
                JsonStore.Save("settings.json", _settings);
                // Live views get the new level at once; sleeping tabs pick it up from _settings
                // when CreateWebViewAsync rebuilds them.
                foreach (var t in _tabs)
                {
                    var c = t.View?.CoreWebView2;
                    if (c != null)
                    {
                        try
                        {
                            c.Profile.PreferredTrackingPreventionLevel = _settings.StrictTracking
                                ? CoreWebView2TrackingPreventionLevel.Strict
                                : CoreWebView2TrackingPreventionLevel.Balanced;
                        }
                        catch { }
                    }
                }
            };
            privacy.Items.Add(strict);
            menu.Items.Add(privacy);

            menu.Items.Add(new Separator());

            // Restore session toggle
            var restore = new MenuItem { Header = "Reopen tabs on startup", IsCheckable = true, IsChecked = _settings.RestoreSession };
            restore.Click += (_, _) =>
            {
                // Read only at the next startup.
                _settings.RestoreSession = restore.IsChecked;
                JsonStore.Save("settings.json", _settings);
            };
            menu.Items.Add(restore);

            menu.PlacementTarget = BtnMenu;
            menu.IsOpen = true;
        }

        // Renders the history list as an internal page (keeps everything self-contained, no file:// links to break).
        private void ShowHistoryPage()
        {
            // Shows the 300 most recent visits as a page built in memory. URLs and titles are
            // HTML-encoded, and a blank title shows its URL.
            var core = _active?.View?.CoreWebView2;
            if (core == null) return;

            string rows = string.Join("", _history.Take(300).Select(h =>
                $"<a href='{System.Net.WebUtility.HtmlEncode(h.Url)}'>{System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(h.Title) ? h.Url : h.Title)}</a>" +
                $"<span>{h.Visited:g}</span>"));

            string html =
                "<!doctype html><meta charset=utf-8><title>History</title>"
                + "<style>body{font:15px/1.6 'Segoe UI',sans-serif;background:#F4F6F4;color:#12211C;max-width:760px;margin:40px auto;padding:0 20px;}"
                + "h1{color:#0A3D2E;}a{display:block;color:#0A3D2E;text-decoration:none;margin-top:14px;}a:hover{text-decoration:underline;}"
                + "span{display:block;color:#6E7F79;font-size:12px;}</style><h1>History</h1>" + rows;
            // NavigateToString loads the HTML without a file on disk. Clicking a row then
            // navigates that tab to the link.
            core.NavigateToString(html);
        }

        // ===================================================================
        //  Small helpers
        // ===================================================================

        private sealed class SimpleCommand : ICommand
        {
            /// <summary>
            /// Wraps an Action for KeyBinding. CanExecute is always true and CanExecuteChanged has
            /// empty accessors, so the shortcuts are always enabled.
            /// </summary>
            private readonly Action _run;
            public SimpleCommand(Action run) => _run = run;
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _run();
        }
    }
}
