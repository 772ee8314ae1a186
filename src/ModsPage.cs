/*
 * Drives a WPF mods page. It finds named controls inside a supplied root element, shows Modrinth
 * projects (a recommended set or search results) as cards, and lists installed mods as rows with
 * update, enable/disable and remove actions. Each operation builds a fresh ModStore from the
 * current manifest and runs the store call on a worker thread with Task.Run. After the await it
 * updates the controls, back on the UI thread. UserMods maps project ids installed from this page
 * to the file each produced: Install adds entries and Remove deletes them. CheckAll runs a
 * pre-launch compatibility check and can switch off conflicting mods that are not managed files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Keepsake.Launcher {
    sealed class ModsPage {
        readonly FrameworkElement root;
        /// <summary>
        /// A delegate rather than a value, so every Store() call and search title reads whatever
        /// manifest is current at that moment.
        /// </summary>
        readonly Func<Manifest> manifest;
        readonly StackPanel results, installed;
        readonly TextBlock status;
        readonly TextBox search;
        /// <summary>
        /// busy lets only one Install run at a time across all cards; loaded makes Open do its work
        /// once.
        /// </summary>
        bool busy, loaded;

        /// <summary>
        /// Controls are found by name, so these names must match the markup; a missing one leaves a
        /// null that fails when it is first used.
        /// </summary>
        public ModsPage(FrameworkElement root, Func<Manifest> manifest) {
            this.root = root;
            this.manifest = manifest;
            results = (StackPanel)root.FindName("ModResults");
            installed = (StackPanel)root.FindName("InstalledList");
            status = (TextBlock)root.FindName("ModsStatus");
            search = (TextBox)root.FindName("ModSearch");
            var hint = (TextBlock)root.FindName("ModSearchHint");
            search.TextChanged += (s, e) => hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Enter in the box and the Go button take the same path; the check button runs
            // CheckAll interactively and ignores its result.
            search.KeyDown += (s, e) => { if (e.Key == Key.Return) RunSearch(); };
            ((Button)root.FindName("ModSearchGo")).Click += (s, e) => RunSearch();
            ((Button)root.FindName("ModCheck")).Click += async (s, e) => await CheckAll(true);
        }

        /// <summary>
        /// loaded is set before the first await, so a second Open arriving while the lists are
        /// still loading also returns at once.
        /// </summary>
        public async void Open() {
            if (loaded) return;
            loaded = true;
            await ShowRecommended();
            await RefreshInstalled(true);
        }

        /// <summary>
        /// Built fresh each time so blocklists and versions follow the manifest as it is now.
        /// </summary>
        ModStore Store() { return new ModStore(manifest()); }

        async Task ShowRecommended() {
            ((TextBlock)root.FindName("ModListTitle")).Text = "RECOMMENDED FOR SELLAVAN";
            status.Text = "Loading recommended mods...";
            try {
                var m = manifest();
                var store = Store();
                // Only the id list crosses to the worker thread; the manifest itself was read here
                // on the UI thread.
                var list = await Task.Run(() => store.Projects(m.RecommendedMods));
                ShowProjects(list);
                status.Text = "Every mod is checked against your other mods and SellaVan's rules before it is installed.";
            } catch (Exception ex) {
                status.Text = "Could not reach Modrinth: " + ex.Message;
            }
        }

        /// <summary>
        /// async void because it is called from event handlers; every store failure is caught below
        /// and shown in the status line.
        /// </summary>
        async void RunSearch() {
            string q = search.Text.Trim();
            // A blank or whitespace-only query goes back to the recommended list instead of
            // searching.
            if (q.Length == 0) { await ShowRecommended(); return; }
            var m = manifest();
            ((TextBlock)root.FindName("ModListTitle")).Text = "RESULTS FOR \"" + q.ToUpperInvariant() + "\"  ·  FABRIC " + m.Minecraft + "  ·  CLIENT MODS";
            status.Text = "Searching Modrinth...";
            try {
                var store = Store();
                var list = await Task.Run(() => store.Search(q, 30));
                ShowProjects(list);
                status.Text = list.Count == 0 ? "Nothing found for Minecraft " + m.Minecraft + "." : list.Count + " mods found.";
            } catch (Exception ex) {
                status.Text = "Could not reach Modrinth: " + ex.Message;
            }
        }

        /// <summary>
        /// Cards are rebuilt from scratch, and UserMods is read once for the whole list.
        /// </summary>
        void ShowProjects(List<ModStore.Project> list) {
            results.Children.Clear();
            var store = Store();
            var have = UserMods.Load();
            foreach (var p in list) {
                // Blocked gives null for an allowed mod; the slug is tried first, then the id, so
                // a block listed under either name applies.
                string blocked = store.Blocked(p.Slug) ?? store.Blocked(p.Id);
                results.Children.Add(Card(p, blocked, have.ContainsKey(p.Id)));
            }
        }

        UIElement Card(ModStore.Project p, string blocked, bool have) {
            var card = new Border {
                CornerRadius = new CornerRadius(8), Background = B("#661B2044"), BorderBrush = B("#2C3366"),
                BorderThickness = new Thickness(1), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8)
            };
            var grid = new Grid();
            // Three columns: a fixed 52 px icon slot, the text taking the remaining width, and the
            // button at its natural size.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(6), Background = B("#2C3366"), VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
            // Any failure building the icon, such as a malformed URL, is swallowed and leaves the
            // plain coloured square.
            if (!string.IsNullOrEmpty(p.IconUrl)) {
                try {
                    var bmp = new BitmapImage();
                    // Decoded at 80 px wide, twice the 40 px box.
                    bmp.BeginInit(); bmp.UriSource = new Uri(p.IconUrl); bmp.DecodePixelWidth = 80; bmp.EndInit();
                    icon.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
                } catch { }
            }
            grid.Children.Add(icon);

            var info = new StackPanel();
            var title = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold, Foreground = B("#ECEDF5"), TextTrimming = TextTrimming.CharacterEllipsis };
            title.Inlines.Add(new Run(p.Title));
            if (!string.IsNullOrEmpty(p.Author)) title.Inlines.Add(new Run("  by " + p.Author) { FontWeight = FontWeights.Normal, FontSize = 12, Foreground = B("#8A8FB8") });
            info.Children.Add(title);
            info.Children.Add(new TextBlock { Text = p.Description, FontSize = 12.5, Foreground = B("#C3C7DE"), TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.WordEllipsis, Margin = new Thickness(0, 2, 0, 2) });
            info.Children.Add(new TextBlock { Text = Downloads(p.Downloads) + " downloads", FontSize = 11, Foreground = B("#6B7099") });
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var button = new Button { Style = (Style)root.FindResource("Ghost"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), MinWidth = 96 };
            // A block outranks the installed state, so a blocked mod never shows as Installed even
            // if UserMods lists it.
            if (blocked != null) {
                button.Content = "Not allowed"; button.IsEnabled = false;
                button.ToolTip = blocked;
            } else if (have) {
                button.Content = "Installed"; button.IsEnabled = false;
            } else {
                button.Content = "Install";
                // The closure keeps this button so Install can change its label and enabled state.
                button.Click += async (s, e) => await Install(p, button);
            }
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Integer division truncates rather than rounds: 1,234,567 gives 12 then 1.2, so "1.2M";
        /// 1,999,999 gives "1.9M"; 45,600 gives "45k"; 999 stays "999".
        /// </summary>
        static string Downloads(long n) { return n >= 1000000 ? (n / 100000) / 10.0 + "M" : n >= 1000 ? (n / 1000) + "k" : n.ToString(); }

        async Task Install(ModStore.Project p, Button button) {
            // busy is shared by the page, so a click on another card during an install returns
            // without touching that card.
            if (busy) return;
            busy = true; button.IsEnabled = false; button.Content = "Checking...";
            var store = Store();
            try {
                // The progress callback runs on the worker thread, so each line is posted to the
                // dispatcher before it touches the status text.
                var result = await Task.Run(() => store.Install(p.Id, line => root.Dispatcher.BeginInvoke((Action)(() => status.Text = line))));
                if (result.Ok) {
                    var have = UserMods.Load();
                    // Stores the first installed file name under the project id, or an empty
                    // string if none; Remove later matches entries by this file name.
                    have[p.Id] = result.Installed.FirstOrDefault() ?? "";
                    UserMods.Save(have);
                    button.Content = "Installed";
                    // Every file after the first counts as a dependency: three installed files
                    // read "and 2 mod(s) it needs".
                    status.Text = "Installed " + p.Title + (result.Installed.Count > 1 ? " and " + (result.Installed.Count - 1) + " mod(s) it needs" : "") + ". It passed the compatibility check.";
                    Log.Write("Installed " + string.Join(", ", result.Installed));
                    // The button stays disabled, and the list refreshes without a network update
                    // lookup.
                    await RefreshInstalled(false);
                } else {
                    // On a refusal the card can be retried; the problems go to the status line,
                    // the log and a dialog.
                    button.Content = "Install"; button.IsEnabled = true;
                    status.Text = "Not installed: " + string.Join(" ", result.Problems);
                    Log.Write("Install of " + p.Slug + " refused: " + string.Join(" | ", result.Problems));
                    MessageBox.Show(Window.GetWindow(root), p.Title + " was not installed, so your game keeps working:\n\n- " + string.Join("\n- ", result.Problems), "Compatibility check", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            } catch (Exception ex) {
                // An exception only resets the button and reports in the status line, with no
                // dialog.
                button.Content = "Install"; button.IsEnabled = true;
                status.Text = "Could not install " + p.Title + ": " + ex.Message;
            } finally { busy = false; }
        }

        public async Task RefreshInstalled(bool checkUpdates) {
            var store = Store();
            // Managed file names are passed in so ListInstalled can flag the files this launcher
            // owns.
            var managed = Setup.ManagedFiles();
            var mods = await Task.Run(() => {
                var list = store.ListInstalled(managed);
                // Failures in the update lookup are dropped so the installed list still appears,
                // just without update marks.
                if (checkUpdates) { try { store.FindUpdates(list); } catch (Exception) { } }
                return list;
            });
            installed.Children.Clear();
            // An empty list shows a hint instead of rows.
            if (mods.Count == 0) installed.Children.Add(new TextBlock { Text = "Press Play once to install the SellaVan mods, then add your own here.", Foreground = B("#C3C7DE"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            foreach (var m in mods) installed.Children.Add(Row(m));
        }

        UIElement Row(ModStore.Installed mod) {
            // The actions panel is added first and docked right, so the name and version text fill
            // the width that is left.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            // Managed mods get only a label, with no update, toggle or remove buttons.
            if (mod.Managed) actions.Children.Add(new TextBlock { Text = "SellaVan", FontSize = 11, Foreground = B("#FFC440"), VerticalAlignment = VerticalAlignment.Center });
            else {
                if (mod.UpdateUrl != null) actions.Children.Add(Small("Update", async () => await Update(mod)));
                // A blocked mod loses the toggle and shows a red label, but Remove is still
                // offered.
                string blocked = Store().Blocked(mod.Id);
                if (blocked != null) {
                    actions.Children.Add(new TextBlock { Text = "Not allowed", FontSize = 11, Foreground = B("#FF8A8A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), ToolTip = blocked });
                } else {
                    actions.Children.Add(Small(mod.Disabled ? "Enable" : "Disable", async () => await Toggle(mod)));
                }
                actions.Children.Add(Small("Remove", async () => await Remove(mod)));
            }
            row.Children.Add(actions);

            var text = new StackPanel();
            // Disabled mods are dimmed and struck through, and "off" is added to the subtitle
            // below.
            text.Children.Add(new TextBlock { Text = mod.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = B(mod.Disabled ? "#6B7099" : "#ECEDF5"), TextDecorations = mod.Disabled ? TextDecorations.Strikethrough : null });
            string sub = mod.Version ?? "";
            if (mod.UpdateUrl != null) sub += "  ·  update available";
            if (mod.Disabled) sub += "  ·  off";
            text.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = B(mod.UpdateUrl != null ? "#FFE88C" : "#8A8FB8") });
            row.Children.Add(text);
            return row;
        }

        Button Small(string label, Func<Task> click) {
            var b = new Button { Content = label, Style = (Style)root.FindResource("Ghost"), Padding = new Thickness(8, 3, 8, 3), FontSize = 11, Margin = new Thickness(4, 0, 0, 0) };
            // The button disables itself on click and is not re-enabled; the refresh that the
            // actions end with rebuilds rows with fresh buttons. Errors go to the status line.
            b.Click += async (s, e) => { b.IsEnabled = false; try { await click(); } catch (Exception ex) { status.Text = ex.Message; } };
            return b;
        }

        async Task Update(ModStore.Installed mod) {
            // Progress lines are discarded here, unlike Install.
            ModStore.Result r = await Task.Run(() => Store().Update(mod, line => { }));
            status.Text = r.Ok ? "Updated " + mod.Name + "." : "Update not installed: " + string.Join(" ", r.Problems);
            // Refreshes with an update check so the row shows whether a newer version is still
            // pending.
            await RefreshInstalled(true);
        }
        /// <summary>
        /// Flips the file's disabled state and rebuilds the list without an update check.
        /// </summary>
        async Task Toggle(ModStore.Installed mod) { ModStore.SetDisabled(mod.File, !mod.Disabled); await RefreshInstalled(false); }
        async Task Remove(ModStore.Installed mod) {
            if (MessageBox.Show(Window.GetWindow(root), "Remove " + mod.Name + "?", "SellaVan", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            ModStore.Remove(mod.File);
            var approved = UserMods.Load();
            // Every id whose recorded file matches is removed; the keys are copied into a list
            // first so the dictionary is not changed while it is being enumerated.
            foreach (string id in approved.Where(kv => kv.Value == mod.File).Select(kv => kv.Key).ToList()) approved.Remove(id);
            UserMods.Save(approved);
            await RefreshInstalled(false);
        }

        // Returns false when the launch should be cancelled.
        public async Task<bool> CheckAll(bool interactive) {
            // Notes filled on the worker thread are only read after the await has finished.
            var store = Store();
            var notes = new List<string>();
            var problems = await Task.Run(() => store.PreLaunchCheck(line => notes.Add(line)));
            if (notes.Count > 0) Log.Write(string.Join(" | ", notes));
            // With no problems the launch goes ahead; any notes are put in front of the success
            // message.
            if (problems.Count == 0) { status.Text = (notes.Count > 0 ? string.Join(" ", notes) + " " : "") + "All mods are compatible."; if (interactive) await RefreshInstalled(false); return true; }
            // Only the ones the player can act on.
            var managed = new HashSet<string>(Setup.ManagedFiles(), StringComparer.OrdinalIgnoreCase);
            // Both sides of each conflict are considered, then nulls and managed files
            // (case-insensitive) are removed and duplicates dropped; a clash between a user mod
            // and a managed mod names only the user mod.
            var culprits = problems.SelectMany(p => new[] { p.File, p.Other }).Where(f => f != null && !managed.Contains(f)).Distinct().ToList();
            // Identical messages from several problems are listed once.
            string message = "These mods would stop Minecraft from starting:\n\n- " + string.Join("\n- ", problems.Select(p => p.Message).Distinct());
            message += culprits.Count > 0 ? "\n\nSwitch off " + string.Join(", ", culprits) + " and continue?" : "";
            // Yes/No is offered only when there is something to switch off; otherwise it is a
            // plain OK notice.
            var answer = MessageBox.Show(Window.GetWindow(root), message, "Compatibility check", culprits.Count > 0 ? MessageBoxButton.YesNo : MessageBoxButton.OK, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes) {
                // Every culprit is disabled before the launch continues.
                foreach (string f in culprits) ModStore.SetDisabled(f, true);
                Log.Write("Switched off after the check: " + string.Join(", ", culprits));
                status.Text = "Switched off " + string.Join(", ", culprits) + ".";
                if (interactive) await RefreshInstalled(false);
                return true;
            }
            // No cancels the launch. OK (no set to disable) counts as continue without changing
            // anything.
            return answer == MessageBoxResult.OK;
        }

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" (for example "#661B2044", with alpha 0x66) and freezes
        /// the brush so it is read-only.
        /// </summary>
        static SolidColorBrush B(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    }
}
