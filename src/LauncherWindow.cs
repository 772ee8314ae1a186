/*
 * Builds a borderless launcher window from an embedded XAML layout and wires its tabs, settings,
 * music, news, guide and play button to one shared Options object, which each handler saves as
 * soon as something changes. Startup runs in two steps. The constructor wires controls
 * synchronously against a default Manifest. The Loaded handler then starts the status and
 * running-game timers, fetches the real manifest on a worker thread, and redraws news and music
 * from it. OnPlay runs installs through Setup, checks mods and launches through Prism or the
 * official launcher, while PlayAnother opens extra Prism slots; the busy flag keeps these runs
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Keepsake.Launcher {
    sealed class LauncherWindow : Window {
        /// <summary>
        /// SetProgress scales this width by a clamped percent, so 50 gives a fill 235 wide.
        /// </summary>
        const double ProgressWidth = 470;

        readonly FrameworkElement root;
        /// <summary>
        /// Starts as a default instance so that handlers wired in the constructor can read URLs
        /// before the real manifest arrives. The Loaded handler replaces it, and handlers read the
        /// field at click time, so they see the new one.
        /// </summary>
        Manifest manifest = new Manifest();
        readonly Options options = Options.Load();
        /// <summary>
        /// Polls server status once a minute after the window has loaded.
        /// </summary>
        readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Refreshes the play button and the open-games text every four seconds.
        /// </summary>
        readonly DispatcherTimer gameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Does nothing until WirePregame replaces it. It then pushes Options into the pregame
        /// switches and the settings checkboxes, so any handler that changes those options can keep
        /// both pages in step.
        /// </summary>
        Action syncPregame = delegate { };
        /// <summary>
        /// True while OnPlay or PlayAnother is working. It rejects a second run and stops
        /// ShowRunning, PregameNote and the Activated account refresh from touching the UI mid-run.
        /// </summary>
        bool busy;
        ModsPage mods;
        readonly MusicPlayer music = new MusicPlayer();

        /// <summary>
        /// The first argument names the tab to open on, so "SellaVan.exe mods" opens the Mods tab.
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            var app = new Application();
            var window = new LauncherWindow();
            // Checking the tab before Run fires its Checked handler, which the constructor has
            // already attached, so the matching page shows on first display; SelectTab ignores
            // names with no matching tab.
            if (args.Length > 0) window.SelectTab(args[0]);
            app.Run(window);
        }

        /// <summary>
        /// Everything here runs before the window is shown. WireSettings runs inside the
        /// constructor, so syncPregame is already set when StartMusic later wires the music button
        /// that calls it.
        /// </summary>
        public LauncherWindow() {
            Title = "SellaVan";
            Width = 1100;
            Height = 660;
            // A transparent, borderless window lets the layout draw its own chrome. The top bar
            // drag and the Minimize and Close buttons stand in for the system title bar.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Icon = Bitmap("icon-256.png");

            // Every later Get call searches this root, so the layout has to load first; a missing
            // resource throws FileNotFoundException from Resource.
            using (var s = Resource("Main.xaml"))
                root = (FrameworkElement)XamlReader.Load(s);
            // The font is set as an inherited value on the root, so every text element under it
            // uses it unless it sets its own.
            root.SetValue(TextElement.FontFamilyProperty, InterFont());
            TextOptions.SetTextFormattingMode(root, TextFormattingMode.Ideal);
            Content = root;

            Get<Image>("Backdrop").Source = Bitmap("backdrop.jpg");
            Get<Image>("Wordmark").Source = Bitmap("wordmark.png");
            Get<TextBlock>("Version").Text = "Launcher v0.6.0";

            Get<FrameworkElement>("TopBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                // Dragging starts only when the press lands on a bare Grid or StackPanel of the
                // bar, so clicks on its buttons still reach them.
                if (e.OriginalSource is Grid || e.OriginalSource is StackPanel) DragMove();
            };
            Get<Button>("Minimize").Click += delegate { WindowState = WindowState.Minimized; };
            Get<Button>("Close").Click += delegate { Close(); };
            Closed += delegate { music.Stop(); };
            // manifest is read when the button is clicked, so these buttons open the loaded
            // manifest's URLs once it has arrived; Open ignores a null or empty URL.
            Get<Button>("Store").Click += delegate { Open(manifest.StoreUrl); };
            Get<Button>("Discord").Click += delegate { Open(manifest.DiscordUrl); };

            Get<Button>("NewsMore").Click += delegate { Get<RadioButton>("TabNews").IsChecked = true; };

            // Takes a delegate rather than the manifest itself, so it always sees the current
            // field after Loaded swaps it.
            mods = new ModsPage(root, delegate { return manifest; });
            Get<RadioButton>("TabMods").Checked += delegate { mods.Open(); };

            // Each tab named Tab plus page shows the element named Page plus page; the loop copies
            // page into name so each closure keeps its own value.
            foreach (var page in new[] { "Play", "News", "Mods", "Settings", "Guide" }) {
                string name = page;
                Get<RadioButton>("Tab" + page).Checked += delegate { ShowPage("Page" + name); };
            }

            // News is built here from the default manifest; if that has no items, the list stays
            // empty until Loaded calls ShowNews again.
            WireSettings();
            BuildGuide();
            ShowNews();
            Get<Button>("PlayButton").Click += OnPlay;
            // Runs after the window appears. The first status refresh reads the default manifest's
            // StatusUrl, because the real manifest is only fetched afterwards, off the UI thread.
            Loaded += async delegate {
                RefreshStatus();
                statusTimer.Tick += delegate { RefreshStatus(); };
                statusTimer.Start();
                ShowRunning();
                gameTimer.Tick += delegate { ShowRunning(); };
                gameTimer.Start();
                // Code after this await runs back on the UI thread, so ShowNews and StartMusic can
                // touch controls.
                manifest = await Task.Run(delegate { return Manifest.Load(null); });
                ShowNews();
                // StartMusic is what wires the music buttons, so until the manifest and music have
                // loaded, clicking them does nothing.
                await StartMusic();
                // This replaces whatever the status line showed, and only when the loaded manifest
                // flags the installer as outdated.
                if (manifest.InstallerOutdated) SetStatus("A newer SellaVan launcher is out. Get it from " + manifest.InstallerUrl);
            };
        }

        /// <summary>
        /// Finds a named element in the layout and casts it. A missing name or a wrong type throws
        /// InvalidOperationException naming both, rather than returning null.
        /// </summary>
        T Get<T>(string name) where T : class {
            var t = root.FindName(name) as T;
            if (t == null) throw new InvalidOperationException("Main.xaml has no " + typeof(T).Name + " named " + name);
            return t;
        }

        /// <summary>
        /// Looks up embedded resources by their exact manifest name and turns a null result into
        /// FileNotFoundException.
        /// </summary>
        static Stream Resource(string name) {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new FileNotFoundException("Missing resource " + name);
            return s;
        }

        /// <summary>
        /// CacheOption OnLoad decodes the image during EndInit, so the stream can be disposed right
        /// after it. Freeze makes the bitmap read-only and usable from other threads.
        /// </summary>
        static BitmapImage Bitmap(string name) {
            var image = new BitmapImage();
            using (var s = Resource(name)) {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = s;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Copies each embedded resource whose name starts with Inter- and ends with .ttf into a
        /// per-user fonts folder, then builds a FontFamily named Inter from that folder. Any
        /// failure while copying or building the URI is logged, and the method falls back to Segoe
        /// UI.
        /// </summary>
        static FontFamily InterFont() {
            try {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SellaVan", "fonts");
                Directory.CreateDirectory(dir);
                foreach (var name in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
                    if (name.StartsWith("Inter-") && name.EndsWith(".ttf")) {
                        string path = System.IO.Path.Combine(dir, name);
                        // A file that already exists is left alone, so a changed embedded font
                        // does not overwrite a copy already on disk.
                        if (!File.Exists(path)) {
                            using (var src = Resource(name))
                            using (var dst = File.Create(path)) src.CopyTo(dst);
                        }
                    }
                }
                // The trailing separator makes the Uri point at the folder, so the ./#Inter
                // reference resolves against the files inside it.
                return new FontFamily(new Uri(dir + System.IO.Path.DirectorySeparatorChar), "./#Inter");
            } catch (Exception ex) {
                Log.Write("Font fallback: " + ex.Message);
                return new FontFamily("Segoe UI");
            }
        }

        /// <summary>
        /// Hands the URL to Process.Start. A null or empty URL does nothing, and a failure is only
        /// logged, never shown to the user.
        /// </summary>
        static void Open(string url) {
            if (string.IsNullOrEmpty(url)) return;
            try {
                Process.Start(url);
            } catch (Exception ex) {
                Log.Write("Could not open " + url + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the name into Tab plus a capitalised word, so mods, MODS and Mods all check
        /// TabMods. An empty name picks Play, and an unknown name leaves the current tab checked.
        /// </summary>
        public void SelectTab(string name) {
            string key = name.Length == 0 ? "Play" :
                char.ToUpperInvariant(name[0]) + name.Substring(1).ToLowerInvariant();
            var tab = root.FindName("Tab" + key) as RadioButton;
            if (tab != null) tab.IsChecked = true;
        }

        /// <summary>
        /// Shows the page whose name matches and collapses the other four; a name that matches none
        /// of them collapses all five.
        /// </summary>
        void ShowPage(string name) {
            foreach (var page in new[] { "PagePlay", "PageNews", "PageMods", "PageSettings", "PageGuide" })
                Get<FrameworkElement>(page).Visibility = page == name ? Visibility.Visible : Visibility.Collapsed;
        }

        void SetStatus(string text) { Get<TextBlock>("StatusLine").Text = text; }

        /// <summary>
        /// Clamps pct to the range 0 to 100 before scaling: -5 gives 0, 150 gives the full 470, and
        /// 35 gives 164.5.
        /// </summary>
        void SetProgress(int pct) {
            Get<FrameworkElement>("ProgressFill").Width = ProgressWidth * Math.Max(0, Math.Min(100, pct)) / 100.0;
        }

        /// <summary>
        /// Fetches status JSON on a worker thread, passing 6000 as the Net.GetString timeout, and
        /// parses it into a dictionary. Any failure, including a network error, bad JSON or a
        /// missing players value, goes to the catch, which sets a third dot fill and shows only the
        /// server IP.
        /// </summary>
        async void RefreshStatus() {
            try {
                // The URL is captured before the await, so the worker uses the manifest that was
                // current when the call began.
                var url = manifest.StatusUrl;
                string data = await Task.Run(delegate { return Net.GetString(url, 6000); });
                var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(data);
                // A missing online key counts as offline and shows the restarting message.
                bool online = j.ContainsKey("online") && Convert.ToBoolean(j["online"]);
                if (online) {
                    int n = Convert.ToInt32(j["players"]);
                    Get<Shape>("StatusDot").Fill = new SolidColorBrush(Color.FromRgb(0x7F, 0xDC, 0x8A));
                    // For example, players 1 gives "1 player online" and players 3 gives "3
                    // players online", each followed by the server IP.
                    Get<TextBlock>("StatusText").Text = n + (n == 1 ? " player" : " players") + " online  ·  " + manifest.ServerIp;
                } else {
                    Get<Shape>("StatusDot").Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A));
                    Get<TextBlock>("StatusText").Text = "Server is restarting  ·  " + manifest.ServerIp;
                }
            } catch (Exception) {
                Get<Shape>("StatusDot").Fill = new SolidColorBrush(Color.FromRgb(0x6B, 0x70, 0x99));
                Get<TextBlock>("StatusText").Text = manifest.ServerIp;
            }
        }

        /// <summary>
        /// Each call adds another Changed handler and another set of click handlers, so this has to
        /// run only once or every click would act twice.
        /// </summary>
        async Task StartMusic() {
            music.Volume = options.MusicVolume;
            music.Changed += delegate { ShowMusic(); };
            // Toggles playback, stores the new state as the Music option, then pushes it to the
            // MusicOn box and the pregame switches so all three agree.
            Get<Button>("MusicPlay").Click += delegate { music.Toggle(); options.Music = music.Playing; options.Save(); Get<CheckBox>("MusicOn").IsChecked = options.Music; syncPregame(); };
            Get<Button>("MusicNext").Click += delegate { music.Next(); };
            Get<Button>("MusicPrev").Click += delegate { music.Previous(); };

            // Load receives the saved station ids. Afterwards the card is hidden when HasMusic is
            // false, and playback starts by itself only if the Music option is on.
            await music.Load(manifest, options.MusicStations);
            BuildStationChips();
            Get<FrameworkElement>("MusicCard").Visibility =
                music.HasMusic ? Visibility.Visible : Visibility.Collapsed;
            if (music.HasMusic && options.Music) music.Play();
            ShowMusic();
        }

        /// <summary>
        /// Rebuilds one toggle chip per station, checked when its id is in the saved station list.
        /// </summary>
        void BuildStationChips() {
            var panel = Get<WrapPanel>("MusicGenreChips");
            panel.Children.Clear();
            foreach (var s in music.Stations) {
                string id = s.Id;
                var chip = new System.Windows.Controls.Primitives.ToggleButton {
                    Content = s.Name,
                    IsChecked = options.MusicStations.Contains(id),
                    Margin = new Thickness(0, 0, 8, 8),
                    Template = ChipTemplate(),
                    Cursor = Cursors.Hand,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    ToolTip = s.Description
                };
                // Checking a chip adds its id once. Unchecking removes the id unless it is the
                // last one, in which case the chip is checked again and nothing is saved, so the
                // user cannot clear the last station. After a real change the list is saved,
                // passed to the player, and the track count is refreshed.
                chip.Click += delegate {
                    if (chip.IsChecked == true) {
                        if (!options.MusicStations.Contains(id)) options.MusicStations.Add(id);
                    } else if (options.MusicStations.Count > 1) {
                        options.MusicStations.Remove(id);
                    } else {
                        chip.IsChecked = true;
                        return;
                    }
                    options.Save();
                    music.SetStations(options.MusicStations);
                    ShowGenreCount();
                };
                panel.Children.Add(chip);
            }
            ShowGenreCount();
        }

        /// <summary>
        /// Prism.Installed is read once into a local, so the enabled state, hints and button labels
        /// reflect the value at wiring time and are not recomputed later.
        /// </summary>
        void WireLaunchWith() {
            var official = Get<RadioButton>("LaunchOfficial");
            var prism = Get<RadioButton>("LaunchPrism");
            bool installed = Prism.Installed;
            prism.IsEnabled = installed;
            Get<TextBlock>("LaunchHint").Text = installed
                ? "Prism Launcher signs in with your Microsoft accounts and lets you switch between them. SellaVan gets its own Prism instance that this launcher keeps up to date."
                : "We suggest Prism Launcher: free, faster to start, and it can switch between Microsoft accounts. Download it, install it, sign in once, then pick it here.";
            Get<Button>("PrismDownload").Click += delegate { Open(manifest.PrismUrl); };
            Get<Button>("PrismGet").Content = installed ? "Use Prism" : "Get Prism";
            Get<Button>("PrismGet").Click += delegate { if (installed) prism.IsChecked = true; else Open(manifest.PrismUrl); };
            Get<Button>("PrismDownload").Visibility = installed ? Visibility.Collapsed : Visibility.Visible;

            // Mirrors options.UsePrism into the tip, both radio buttons and the account row; it
            // runs once now and again after each change.
            Action sync = delegate {
                Get<FrameworkElement>("PrismTip").Visibility = options.UsePrism ? Visibility.Collapsed : Visibility.Visible;
                Get<TextBlock>("PrismTipText").Inlines.LastInline.SetValue(Run.TextProperty, installed
                    ? "we suggest playing through Prism Launcher (you have it): faster starts and more than one account."
                    : "we suggest Prism Launcher. It is free, starts faster and lets you switch between Microsoft accounts. Install it, then pick it in Settings, Play with.");
                official.IsChecked = !options.UsePrism;
                prism.IsChecked = options.UsePrism;
                ShowAccounts();
            };
            // Runs before the Checked handlers below are attached, so setting the radio buttons
            // from the saved option does not write LaunchWith back.
            sync();
            // Opening Prism to add an account lands here when the launcher comes back to the front.
            Activated += delegate { if (options.UsePrism && !busy) ShowAccounts(); };
            // Each button stores its own LaunchWith string and saves; sync then reads UsePrism
            // back from Options to redraw.
            official.Checked += delegate { options.LaunchWith = "minecraft"; options.Save(); sync(); };
            prism.Checked += delegate { options.LaunchWith = "prism"; options.Save(); sync(); };
        }

        /// <summary>
        /// With Prism off, this hides the account row and sets the official-launcher hint. With
        /// Prism on, it lists Prism's accounts as chips. The active chip is the saved account, or
        /// else the latest account Prism reports, and the row ends with a button that opens Prism
        /// to add one.
        /// </summary>
        void ShowAccounts() {
            var row = Get<FrameworkElement>("AccountRow");
            var chips = Get<WrapPanel>("AccountChips");
            chips.Children.Clear();
            // Both branches overwrite StatusLine, so the Activated refresh replaces any message on
            // show whenever Prism is chosen and no run is busy.
            if (!options.UsePrism) { row.Visibility = Visibility.Collapsed;
                Get<TextBlock>("StatusLine").Text = "Press Play to install or update. The Minecraft Launcher opens with SellaVan selected."; return; }
            row.Visibility = Visibility.Visible;
            Get<TextBlock>("StatusLine").Text = "Press Play to install or update. SellaVan starts in Prism Launcher.";
            string latest;
            var accounts = Prism.Accounts(out latest);
            // A saved account that Prism no longer lists is cleared in memory, so the chips fall
            // back to latest.
            if (options.PrismAccount != null && !accounts.Contains(options.PrismAccount)) options.PrismAccount = null;
            string active = options.PrismAccount ?? latest;

            var buttons = new List<System.Windows.Controls.Primitives.ToggleButton>();
            foreach (var account in accounts) {
                string name = account;
                var chip = new System.Windows.Controls.Primitives.ToggleButton {
                    Content = name,
                    IsChecked = name == active,
                    Margin = new Thickness(0, 0, 8, 8),
                    Template = ChipTemplate(),
                    Cursor = Cursors.Hand,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold
                };
                // Saves the clicked account and unchecks every other chip, so the chips behave
                // like a radio group; clicking the chip that is already checked leaves it checked.
                chip.Click += delegate {
                    options.PrismAccount = name;
                    options.Save();
                    foreach (var c in buttons) c.IsChecked = c == chip;
                };
                buttons.Add(chip);
                chips.Children.Add(chip);
            }

            // The label depends on whether Prism lists any accounts. The Ghost style comes from
            // the layout's resources, and FindResource throws if it is missing.
            var add = new Button {
                Content = accounts.Count == 0 ? "Add an account in Prism" : "+ Add account",
                Style = (Style)root.FindResource("Ghost"),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand
            };
            // Opens Prism itself; when the user returns and the window is activated, the Activated
            // handler rebuilds these chips.
            add.Click += delegate {
                try { Process.Start(Prism.Exe); SetStatus("In Prism: Accounts (top right), Manage Accounts, Add Microsoft. Then come back here."); }
                catch (Exception ex) { SetStatus("Could not open Prism: " + ex.Message); }
            };
            chips.Children.Add(add);
        }

        /// <summary>
        /// Shows the player's track count and credit line; with Count 42 the text starts "42
        /// tracks.".
        /// </summary>
        void ShowGenreCount() {
            Get<TextBlock>("MusicGenreCount").Text =
                music.Count + " tracks. " + music.Credit + ".";
        }

        /// <summary>
        /// Parses a fresh template from inline XAML on every call, so each chip gets its own
        /// instance. Triggers change the border on hover, and the border, background and text
        /// colour when the chip is checked.
        /// </summary>
        static ControlTemplate ChipTemplate() {
            const string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
                "<Border x:Name='b' CornerRadius='14' BorderThickness='1' BorderBrush='#2C3366' Background='#661B2044' Padding='14,6'>" +
                "<ContentPresenter x:Name='c' TextElement.Foreground='#C3C7DE'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#C3C7DE'/></Trigger>" +
                "<Trigger Property='IsChecked' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#FFC440'/><Setter TargetName='b' Property='Background' Value='#33FFC440'/><Setter TargetName='c' Property='TextElement.Foreground' Value='#FFE88C'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// With no current track, the card shows a paused title and a tagline. Otherwise it shows
        /// the title, artist and station, plus the album when there is one. The play button shows
        /// one glyph while playing and another otherwise.
        /// </summary>
        void ShowMusic() {
            var t = music.Current;
            Get<TextBlock>("MusicTitle").Text = t != null ? t.Title : "Music is paused";
            Get<TextBlock>("MusicSub").Text = t == null ? "Lo-fi beats and gaming music" :
                t.Artist + "  ·  " + t.StationName +
                (string.IsNullOrEmpty(t.Album) ? "" : "  ·  " + t.Album);
            Get<Button>("MusicPlay").Content = music.Playing ? "\uE769" : "\uE768";
        }

        /// <summary>
        /// Clears and rebuilds the news list from the manifest, and the first item also fills the
        /// headline card. With no news the list stays empty and the headline keeps whatever it
        /// showed before.
        /// </summary>
        void ShowNews() {
            var list = Get<StackPanel>("NewsList");
            list.Children.Clear();
            if (manifest.News.Count == 0) return;

            var first = manifest.News[0];
            Get<TextBlock>("NewsTitle").Text = first.Title;
            Get<TextBlock>("NewsDate").Text = first.Date;
            Get<TextBlock>("NewsBody").Text = first.Body;

            foreach (var item in manifest.News) {
                var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
                stack.Children.Add(new TextBlock { Text = item.Title, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brush("#ECEDF5"), TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = item.Date, FontSize = 12, Foreground = Brush("#8A8FB8"), Margin = new Thickness(0, 3, 0, 6) });
                stack.Children.Add(new TextBlock { Text = item.Body, FontSize = 14, Foreground = Brush("#C3C7DE"), TextWrapping = TextWrapping.Wrap });
                // Items with no link get no Read more line; the link is copied into a local for
                // the closure.
                if (!string.IsNullOrEmpty(item.Link)) {
                    string link = item.Link;
                    var more = new TextBlock { Text = "Read more  →", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brush("#FFC440"), Cursor = Cursors.Hand, Margin = new Thickness(0, 8, 0, 0) };
                    more.MouseLeftButtonUp += delegate { Open(link); };
                    stack.Children.Add(more);
                }
                list.Children.Add(stack);
            }
        }

        /// <summary>
        /// Parses a colour string such as #C3C7DE, or #33FFC440 with an alpha part, into a frozen
        /// brush; an invalid string throws.
        /// </summary>
        static SolidColorBrush Brush(string hex) {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Binds each settings control to its Options field. Each control starts from the saved
        /// value, and every change saves Options immediately. The shader radio buttons and the
        /// quick shaders box share one sync function.
        /// </summary>
        void WireSettings() {
            var complementary = Get<RadioButton>("ShaderComplementary");
            var bsl = Get<RadioButton>("ShaderBsl");
            var off = Get<RadioButton>("ShaderOff");
            var quick = Get<CheckBox>("QuickShaders");

            Action sync = delegate {
                complementary.IsChecked = options.Shader == "complementary";
                bsl.IsChecked = options.Shader == "bsl";
                // Any shader value other than the two named ones counts as off.
                off.IsChecked = options.Shader != "complementary" && options.Shader != "bsl";
                // Quick shaders shows as ticked only when Sodium is on and a shader is chosen;
                // without Sodium the box is disabled.
                quick.IsChecked = options.Sodium && (options.Shader == "complementary" || options.Shader == "bsl");
                quick.IsEnabled = options.Sodium;
            };
            sync();

            // WirePregame receives the shader sync, so the pregame Sodium switch can enable or
            // disable quick shaders.
            WirePregame(sync);

            complementary.Checked += delegate { options.Shader = "complementary"; options.Save(); sync(); };
            bsl.Checked += delegate { options.Shader = "bsl"; options.Save(); sync(); };
            off.Checked += delegate { options.Shader = "off"; options.Save(); sync(); };
            quick.Click += delegate {
                // Ticking keeps bsl if it is already chosen and otherwise picks complementary;
                // unticking sets off. For example, with bsl chosen, unticking gives off and
                // ticking again then gives complementary.
                options.Shader = quick.IsChecked == true ? (options.Shader == "bsl" ? "bsl" : "complementary") : "off";
                options.Save(); sync(); PregameNote();
            };

            int capacity = Setup.TotalMemoryGb();
            var memory = Get<Slider>("Memory");
            var value = Get<TextBlock>("MemoryValue");
            // The maximum is total GB minus 2, held between 4 and 16: 8 GB gives 6, 32 GB gives 16
            // and 4 GB gives 4.
            memory.Maximum = Math.Max(4, Math.Min(16, capacity - 2));
            // A saved 0 means automatic, so the slider starts at Setup.AutoMemoryGb(); the value
            // is set before ValueChanged is attached, so nothing is saved here.
            memory.Value = options.MemoryGb > 0 ? options.MemoryGb : Setup.AutoMemoryGb();
            Get<TextBlock>("MemoryHint").Text =
                "This PC has " + capacity + " GB. Automatic gives " + Setup.AutoMemoryGb() +
                " GB; more than 8 rarely helps and can make the game stutter.";
            Action showMemory = delegate {
                value.Text = (int)memory.Value + " GB" + (options.MemoryGb == 0 ? " (auto)" : "");
            };
            showMemory();
            // Landing exactly on the automatic amount stores 0, so the option keeps following
            // AutoMemoryGb; any other value is stored as a fixed size. With an automatic value of
            // 6, the slider at 6 stores 0 and shows "6 GB (auto)", while the slider at 8 stores 8.
            memory.ValueChanged += delegate {
                options.MemoryGb = (int)memory.Value == Setup.AutoMemoryGb() ? 0 : (int)memory.Value;
                options.Save();
                showMemory();
            };

            var musicOn = Get<CheckBox>("MusicOn");
            var volume = Get<Slider>("MusicVolume");
            var volumeValue = Get<TextBlock>("MusicVolumeValue");
            musicOn.IsChecked = options.Music;
            // Options keeps volume between 0 and 1, while the slider shows 0 to 100, so 0.35 shows
            // as 35.
            volume.Value = Math.Round(options.MusicVolume * 100);
            volumeValue.Text = (int)volume.Value + "%";
            // MusicOn sets only Music, but the pregame switch is re-synced because it shows Music
            // or MusicInGame.
            musicOn.Click += delegate {
                options.Music = musicOn.IsChecked == true;
                options.Save(); syncPregame();
                if (options.Music) music.Play(); else music.Pause();
            };
            volume.ValueChanged += delegate {
                options.MusicVolume = volume.Value / 100.0; music.Volume = options.MusicVolume;
                volumeValue.Text = (int)volume.Value + "%";
                options.Save();
            };

            var closeAfter = Get<CheckBox>("CloseAfter");
            closeAfter.IsChecked = options.CloseAfterLaunch;
            closeAfter.Click += delegate { options.CloseAfterLaunch = closeAfter.IsChecked == true; options.Save(); };

            var addServer = Get<CheckBox>("AddServer");
            addServer.IsChecked = options.AddServer;
            addServer.Click += delegate { options.AddServer = addServer.IsChecked == true; options.Save(); };

            WireLaunchWith();

            var joinOnStart = Get<CheckBox>("JoinOnStart");
            joinOnStart.IsChecked = options.JoinOnStart;
            joinOnStart.Click += delegate { options.JoinOnStart = joinOnStart.IsChecked == true; options.Save(); syncPregame(); };

            // Creates the game folder first, so explorer.exe has a folder to open even before the
            // first install.
            Get<Button>("OpenFolder").Click += delegate {
                Directory.CreateDirectory(Setup.GameDir);
                Process.Start("explorer.exe", Setup.GameDir);
            };
            Get<Button>("OpenLog").Click += delegate {
                // The log path is quoted, so spaces in it do not split the argument.
                if (File.Exists(Log.File)) Process.Start("notepad.exe", "\"" + Log.File + "\"");
                else MessageBox.Show(this, "There is no log yet. Press Play first.", "SellaVan");
            };
            // Switches to the Play tab, sets the one-shot Repair flag and calls OnPlay with no
            // sender; OnPlay clears the flag on each path it can take from here.
            Get<Button>("Repair").Click += delegate {
                if (busy) return;
                Get<RadioButton>("TabPlay").IsChecked = true;
                options.Repair = true;
                OnPlay(null, null);
            };
        }

        /// <summary>
        /// Builds syncPregame, which pushes saved options into the five pregame switches and into
        /// the JoinOnStart and MusicOn boxes on the settings page. Each switch writes its option
        /// and calls Changed, which saves, re-syncs both pages and may add a note about open games.
        /// </summary>
        void WirePregame(Action syncShaders) {
            var perf = Get<CheckBox>("PrePerformance");
            var sodium = Get<CheckBox>("PreSodium");
            var qol = Get<CheckBox>("PreQol");
            var join = Get<CheckBox>("PreJoin");
            var musicSwitch = Get<CheckBox>("PreMusic");

            syncPregame = delegate {
                perf.IsChecked = options.Performance;
                sodium.IsChecked = options.Sodium;
                qol.IsChecked = options.QolMods;
                join.IsChecked = options.JoinOnStart;
                // The music switch shows as on if either menu music or in-game music is on, and
                // setting it writes both options.
                musicSwitch.IsChecked = options.Music || options.MusicInGame;
                Get<CheckBox>("JoinOnStart").IsChecked = options.JoinOnStart;
                Get<CheckBox>("MusicOn").IsChecked = options.Music;
            };
            syncPregame();

            perf.Click += delegate { options.Performance = perf.IsChecked == true; Changed(); };
            // Sodium also re-runs the shader sync, which enables or disables quick shaders.
            sodium.Click += delegate { options.Sodium = sodium.IsChecked == true; syncShaders(); Changed(); };
            qol.Click += delegate { options.QolMods = qol.IsChecked == true; Changed(); };
            join.Click += delegate { options.JoinOnStart = join.IsChecked == true; Changed(); };
            musicSwitch.Click += delegate {
                bool on = musicSwitch.IsChecked == true;
                options.Music = on; options.MusicInGame = on;
                if (on) music.Play(); else music.Pause();
                Changed();
            };
        }

        /// <summary>
        /// Shared tail of every pregame switch: save, mirror the options into both pages, then warn
        /// if a game is open.
        /// </summary>
        void Changed() { options.Save(); syncPregame(); PregameNote(); }

        /// <summary>
        /// Warns that the change applies only once every game is closed, but only when no run is
        /// busy and a game is running; otherwise the status line is left as it is.
        /// </summary>
        void PregameNote() {
            if (busy) return;
            if (Setup.GameRunning()) SetStatus("Saved. A game is open right now, so this applies the next time you press Play with every game closed.");
        }

        /// <summary>
        /// Counts open games: with Prism, the number of running slots, otherwise 1 or 0 from
        /// Setup.GameRunning. The button and info line then switch between first-game and
        /// another-game wording; two running slots give PLAY ANOTHER and "2 games open.".
        /// </summary>
        void ShowRunning() {
            if (busy) return;
            int running = options.UsePrism ? Prism.RunningSlots().Count : (Setup.GameRunning() ? 1 : 0);
            if (running == 0 && Setup.GameRunning()) running = 1; // official launcher
            var play = Get<Button>("PlayButton");
            play.Content = running == 0 ? "PLAY" : "PLAY ANOTHER";
            Get<TextBlock>("QuickInfo").Text = running == 0
                ? "Minecraft " + manifest.Minecraft + " · Fabric"
                : running + (running == 1 ? " game open." : " games open.")
                  + (options.UsePrism ? " Pick another account and press Play for one more." : " Press Play to open the Minecraft Launcher for one more.");
        }

        /// <summary>
        /// Builds the Guide page from the embedded install-guide.md, one line at a time. Blank
        /// lines are skipped and lines starting with ## become headings. Dash lines get a bullet on
        /// a transparent circle, and numbered lines get their number in a filled circle.
        /// </summary>
        void BuildGuide() {
            var list = Get<StackPanel>("GuideList");
            list.Children.Add(new TextBlock { Text = "How to install and play", FontSize = 22, FontWeight = FontWeights.ExtraBold, Foreground = Brush("#FFC440"), Margin = new Thickness(0, 0, 0, 4) });
            var link = new TextBlock { Text = "Also on sellavan.com/client  →", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brush("#FFE88C"), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 8) };
            // manifest.GuideUrl is read when the link is clicked, so the link uses the loaded
            // manifest.
            link.MouseLeftButtonUp += delegate { Open(manifest.GuideUrl); };
            list.Children.Add(link);

            string text;
            // The reader owns the resource stream and disposes of it along with itself.
            using (var reader = new StreamReader(Resource("install-guide.md"))) text = reader.ReadToEnd();

            // A deliberately small subset of markdown: ##, -, 1., blank lines, **bold**.
            foreach (var line in text.Split('\n')) {
                string l = line.TrimEnd('\r');
                if (l.Trim().Length == 0) continue;
                if (l.StartsWith("## ")) {
                    list.Children.Add(new TextBlock { Text = l.Substring(3), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brush("#ECEDF5"), Margin = new Thickness(0, 18, 0, 8) });
                    continue;
                }
                string bullet = null, body = l;
                // A numbered item needs a digit first and ". " at index 1 or 2. So "3. Run" gives
                // marker 3 and body "Run", and "12. Done" gives marker 12, while "123. x" or
                // "Note. x" stays plain text.
                int dot = l.IndexOf(". ");
                if (l.StartsWith("- ")) { bullet = "•"; body = l.Substring(2); }
                else if (dot > 0 && dot <= 2 && char.IsDigit(l[0])) { bullet = l.Substring(0, dot); body = l.Substring(dot + 2); }

                var tb = new TextBlock { FontSize = 14, Foreground = Brush("#C3C7DE"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
                AddInline(tb, body);
                if (bullet == null) {
                    list.Children.Add(tb);
                } else {
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
                    var marker = new Border {
                        Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                        Margin = new Thickness(0, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Background = bullet == "•" ? Brushes.Transparent : Brush("#33FFC440"),
                        Child = new TextBlock {
                            Text = bullet, FontSize = 12, FontWeight = FontWeights.Bold,
                            Foreground = Brush("#FFC440"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    DockPanel.SetDock(marker, Dock.Left);
                    row.Children.Add(marker);
                    row.Children.Add(tb);
                    list.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Splits on ** and makes every odd piece semibold, so "Press **Play** now" gives plain,
        /// bold, plain; an unmatched ** leaves the rest of the line bold.
        /// </summary>
        static void AddInline(TextBlock tb, string text) {
            var parts = text.Split(new[] { "**" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++) {
                var run = new Run(parts[i]);
                if (i % 2 == 1) { run.FontWeight = FontWeights.SemiBold; run.Foreground = Brush("#ECEDF5"); }
                tb.Inlines.Add(run);
            }
        }

        /// <summary>
        /// Play button handler, also called by Repair with null arguments. If a game is running, it
        /// skips updating and hands off to PlayAnother. Otherwise it sets busy, runs Setup on a
        /// worker thread, checks mods, then launches through Prism or the official launcher.
        /// </summary>
        async void OnPlay(object sender, RoutedEventArgs e) {
            if (busy) return;
            if (Setup.GameRunning()) {
                options.Repair = false;
                await PlayAnother();
                return;
            }
            // Keeps asking until the official launcher has closed or the user cancels; cancelling
            // also clears a pending repair.
            while (!options.UsePrism && Setup.LauncherRunning()) {
                var r = MessageBox.Show(this,
                    "Please close the Minecraft Launcher first, so it does not undo the SellaVan profile.\n\nClose it, then press OK.",
                    "SellaVan", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                if (r != MessageBoxResult.OK) { options.Repair = false; return; }
            }

            busy = true;
            var play = Get<Button>("PlayButton");
            play.IsEnabled = false;
            play.Content = "UPDATING";
            // Setup reports from the worker thread, so both callbacks post their updates to the
            // dispatcher rather than touching controls directly.
            var setup = new Setup(manifest, options, delegate(string m) { Dispatcher.BeginInvoke(new Action(delegate { SetStatus(m); })); },
                delegate(int p) { Dispatcher.BeginInvoke(new Action(delegate { SetProgress(p); })); });

            try {
                // Exceptions from Setup.Run come back through this await and are handled by the
                // catch below.
                await Task.Run(setup.Run);

                SetStatus("Checking your mods...");
                // CheckAll(false) has to return true for anything to launch; on false the method
                // returns, and the finally block still resets the button.
                if (!await mods.CheckAll(false)) {
                    SetStatus("Not started: fix the mods in the Mods tab, then press Play.");
                    return;
                }

                if (options.UsePrism) {
                    Prism.Launch(options.PrismAccount);
                    // Records the first Prism game as slot 1, together with the account it signs
                    // in with.
                    RememberSlot(1);
                    SetStatus("Starting SellaVan in Prism Launcher" + (string.IsNullOrEmpty(options.PrismAccount) ? "." : " as " + options.PrismAccount + "."));
                    Log.Write("Launched the Prism instance.");
                    music.Pause();
                    // The delayed Close happens inside the try, so the finally block still runs
                    // after it.
                    if (options.CloseAfterLaunch) { await Task.Delay(2500); Close(); }
                    return;
                }

                // A false result means the official launcher was not found, so its download page
                // opens instead.
                if (Setup.OpenLauncher()) {
                    SetStatus("Opening the Minecraft Launcher with SellaVan selected. Sign in if asked, then press Play.");
                    Log.Write("Opened the Minecraft Launcher.");
                    music.Pause();
                    if (options.CloseAfterLaunch) { await Task.Delay(2500); Close(); }
                } else {
                    SetStatus("The Minecraft Launcher is not installed. Get it from minecraft.net, sign in once, then press Play here again.");
                    Open("https://www.minecraft.net/download");
                }
            } catch (Exception ex) {
                Log.Write("Setup failed: " + ex);
                SetStatus("Something went wrong: " + ex.Message + " Check your internet and press Play again.");
            } finally {
                // Runs on every exit from the try, including a failed mods check and errors.
                // ShowRunning comes after busy is cleared, so it does not return early.
                options.Repair = false;
                busy = false;
                play.IsEnabled = true;
                play.Content = "PLAY";
                ShowRunning();
            }
        }

        /// <summary>
        /// Returns the account a new Prism game would use: the saved choice, else Prism's latest
        /// account, else an empty string.
        /// </summary>
        string PrismAccountNow() {
            if (!string.IsNullOrEmpty(options.PrismAccount)) return options.PrismAccount;
            string latest;
            Prism.Accounts(out latest);
            return latest ?? "";
        }

        // Games can be opened in any order, so remember which account each window signed in so far.
        void RememberSlot(int slot) {
            while (options.SlotAccounts.Count < slot) options.SlotAccounts.Add("");
            // Pads SlotAccounts with empty entries up to slot, then stores the account at index
            // slot minus 1; slot 3 with an empty list adds three entries and sets the third.
            options.SlotAccounts[slot - 1] = PrismAccountNow();
            options.Save();
        }

        /// <summary>
        /// Handles Play while a game is open. For the official launcher it only reopens that
        /// launcher, without updating. For Prism it takes a free slot, refuses if the account that
        /// would sign in is already recorded for a running slot, prepares the slot on a worker
        /// thread and launches into it.
        /// </summary>
        async Task PlayAnother() {
            if (!options.UsePrism) {
                if (Setup.OpenLauncher()) SetStatus("A game is already open, so nothing was updated. Press Play in the Minecraft Launcher for another window. To be on the server twice, the second one needs a different Microsoft account (Prism makes that easy).");
                else SetStatus("A game is already open. The Minecraft Launcher was not found to start another one.");
                return;
            }
            var slots = Prism.RunningSlots();
            int free = Prism.FreeSlot();
            // Prism.FreeSlot returns a negative number when no slot can be used.
            if (free < 0) { SetStatus("4 games are already open. Close one to start another."); return; }

            // Which account would sign in, and account sessions are exclusive: it cannot also be in another window.
            string account = PrismAccountNow();
            // Compares case-insensitively with the account recorded for each running slot; slots
            // beyond the recorded list and an empty account never block. With slots 1 and 2
            // recorded as alpha and beta, the account BETA is refused.
            foreach (int s in slots)
                if (s - 1 < options.SlotAccounts.Count && account.Length > 0
                    && string.Equals(options.SlotAccounts[s - 1], account, StringComparison.OrdinalIgnoreCase)) {
                    SetStatus(account + " is already playing in another window. Pick a different account under Playing as (or add one in Prism), then press Play.");
                    return;
                }

            busy = true;
            var play = Get<Button>("PlayButton");
            play.IsEnabled = false;
            try {
                SetStatus("Getting game window " + free + " ready...");
                await Task.Run(delegate { Prism.PrepareSlot(free, delegate(string m) { Log.Write(m); }); });
                // Launch receives the saved account, which may be null, while RememberSlot records
                // PrismAccountNow, which falls back to Prism's latest account.
                Prism.Launch(options.PrismAccount, free);
                RememberSlot(free);
                Log.Write("Launched Prism slot " + free + ".");
                SetStatus("Starting game window " + free + (account.Length > 0 ? " as " + account : "")
                    + " in Prism Launcher. It shares your mods and settings; changes to the switches apply when every game is closed.");
                music.Pause();
            } catch (Exception ex) {
                Log.Write("Second game failed: " + ex);
                SetStatus("Could not start another game: " + ex.Message);
            } finally {
                // Unlike OnPlay, this leaves the button text for ShowRunning to set.
                busy = false;
                play.IsEnabled = true;
                ShowRunning();
            }
        }
    }
}
