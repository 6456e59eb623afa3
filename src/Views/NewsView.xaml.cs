/*
 * Shows a news feed and an article reader. Refresh fetches items through Api.News, wraps each in a
 * NewsCard and starts background picture loads. Show filters the cards by the selected tab, lifts
 * the first non-patch card into the hero slot and lists the rest. Clicking a card fills the
 * article panel from that card and swaps it in for the feed, with NewsText turning the body into
 * WPF elements. The open card is kept so the web and game buttons know which item to act on.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PribeVo.Core;

namespace PribeVo.Views
{
    public partial class NewsView : UserControl
    {
        /// <summary>
        /// Time of the last fetch attempt; MinValue means the next Refresh always fetches.
        /// </summary>
        DateTime loaded = DateTime.MinValue;
        List<NewsCard> all = new();
        /// <summary>
        /// Type filter of the current tab; an empty string shows every type.
        /// </summary>
        string filter = "";
        /// <summary>
        /// Card shown in the article panel, read by OpenWeb_Click and OpenGame_Click; null until a
        /// card is clicked.
        /// </summary>
        NewsCard open;

        public NewsView() { InitializeComponent(); }

        public async void Refresh(bool quiet = false)
        {
            // A non-quiet call within five minutes of the last attempt does nothing, while a quiet
            // call always refetches; a second non-quiet call three minutes after the first returns
            // at once.
            if (!quiet && (DateTime.Now - loaded).TotalMinutes < 5) return;
            loaded = DateTime.Now;
            // A quiet refresh over cards already on screen shows no loading text.
            if (!quiet || all.Count == 0) { Status.Text = "Loading..."; Status.Visibility = Visibility.Visible; }

            var r = await Api.News();
            if (!r.Ok)
            {
                if (quiet && all.Count > 0) return; // keep what is on screen
                // Resetting loaded lets the next call retry at once instead of waiting out the
                // five minutes.
                Status.Text = r.Message; loaded = DateTime.MinValue; return;
            }
            // A null list from a successful call shows as an empty feed.
            all = (r.News ?? new()).Select(n => new NewsCard { Item = n }).ToList();
            Show();
            // Pictures load without being awaited, so the feed appears first and each image
            // arrives later through the card's Picture change notification.
            foreach (var c in all)
                if (!string.IsNullOrEmpty(c.Item.Image)) _ = LoadPicture(c);
        }

        static async Task LoadPicture(NewsCard c)
        {
            // Any load failure is swallowed, leaving Picture null so the article hides its image
            // box.
            try { c.Picture = await Images.Load(c.Item.Image, 1200); } catch { }
        }

        void Show()
        {
            var rest = all.Where(c => filter == "" || c.Item.Type == filter).ToList();
            // The hero is the first non-patch card, so the patch tab has no hero and every card
            // goes to the list.
            var hero = rest.FirstOrDefault(c => !c.IsPatch);
            if (hero != null) rest.Remove(hero);

            Hero.DataContext = hero;
            Hero.Visibility = hero == null ? Visibility.Collapsed : Visibility.Visible;

            Cards.ItemsSource = rest;
            // The empty-state text is picked for the tab but only made visible when neither a hero
            // nor any list card remains.
            Status.Text = filter == "patch"
                ? "No patch notes yet."
                : "No news yet. Posts you write on the website (Admin > News) show up here.";
            Status.Visibility = hero == null && rest.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Each tab carries its type in Tag; a tab without a string Tag means all types.
            filter = ((FrameworkElement)sender).Tag as string ?? "";
            // Before the view is loaded only the filter is recorded; afterwards the reader is
            // closed and the feed rebuilt for the new tab.
            if (IsLoaded) { Back_Click(null, null); Show(); }
        }

        void Item_Click(object sender, RoutedEventArgs e)
        {
            // Both the hero and the list items route here; a sender whose DataContext is not a
            // NewsCard is ignored.
            if (((FrameworkElement)sender).DataContext is not NewsCard c) return;
            open = c;
            var n = c.Item;

            ATag.Background = c.TagBg;
            ATagText.Foreground = c.TagFg;
            ATagText.Text = c.TagText;
            AMeta.Text = c.Meta + (c.IsPatch ? "  ·  v" + n.Version : "");
            ATitle.Text = n.Title;

            ASummary.Text = n.Summary ?? "";
            ASummary.Visibility = string.IsNullOrWhiteSpace(n.Summary) ? Visibility.Collapsed : Visibility.Visible;

            // Uses whatever picture has loaded by now; a picture that finishes later is not pushed
            // into this panel.
            AImage.Source = c.Picture;
            AImageBox.Visibility = c.Picture != null ? Visibility.Visible : Visibility.Collapsed;

            NewsText.Render(ABody, n);

            // The game button appears only when the item names a game whose slug is in the local
            // library, which is where OpenGame_Click navigates.
            AOpenGame.Visibility = !string.IsNullOrEmpty(n.Game) && Library.Games.Any(g => g.Slug == n.Game)
                ? Visibility.Visible : Visibility.Collapsed;

            FeedScroll.Visibility = Visibility.Collapsed;
            ArticleScroll.Visibility = Visibility.Visible;
            ArticleScroll.ScrollToTop();
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            ArticleScroll.Visibility = Visibility.Collapsed;
            FeedScroll.Visibility = Visibility.Visible;
        }

        void OpenWeb_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to the general news page when no card is open or the item has no URL.
            var path = open?.Item.Url;
            if (!string.IsNullOrEmpty(path)) Library.OpenUrl(path);
            else Library.OpenUrl("https://publisher.example/news.php");
        }

        void OpenGame_Click(object sender, RoutedEventArgs e)
        {
            if (open != null) MainWindow.Instance.Navigate("library", open.Item.Game);
        }
    }

    /// <summary>
    /// Wraps a NewsItem with the display values the feed binds to; only Picture raises change
    /// notifications, as it is the one value set after the card is shown.
    /// </summary>
    public class NewsCard : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public NewsItem Item { get; set; } = null!;
        private BitmapImage? picture;
        public BitmapImage? Picture { get => picture; set { picture = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picture))); } }

        public bool IsPatch => Item.Type == "patch";
        public string TagText => (Item.Tag ?? (IsPatch ? "Patch notes" : "News")).ToUpperInvariant();
        /// <summary>
        /// Style key for the tag colours: TagKey if present, else patch or announcement by type;
        /// unknown keys take the default arm of each switch.
        /// </summary>
        private string Key => Item.TagKey ?? (IsPatch ? "patch" : "announcement");

        public Brush TagBg => HexBrush(Key switch { "patch" or "update" => "#12321F", "sale" => "#3A1215", "event" => "#14243A", "devlog" => "#22183A", _ => "#2A2410" });
        public Brush TagFg => HexBrush(Key switch { "patch" or "update" => "#63E08F", "sale" => "#FF8A8F", "event" => "#7DB7FF", "devlog" => "#C4A5FF", _ => "#FFC83D" });
        public Brush PlaceholderBrush
        {
            get
            {
                var dark = Hex(Key switch { "patch" or "update" => "#173322", "sale" => "#5A1016", "event" => "#10233D", "devlog" => "#231740", _ => "#3A0F12" });
                var mid = Hex(Key switch { "patch" or "update" => "#0C1811", "sale" => "#21090C", "event" => "#0A1220", "devlog" => "#110B20", _ => "#16080A" });
                // A 35 degree gradient between two shades chosen by the same key.
                return new LinearGradientBrush(dark, mid, 35);
            }
        }
        public string PlaceholderText => IsPatch ? "v" + Item.Version : "TELTATRA";
        public Brush PlaceholderFg => IsPatch ? HexBrush("#63E08F") : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
        /// <summary>
        /// Date is read as Unix seconds and shown as a local long date, with the game name appended
        /// when there is one.
        /// </summary>
        public string Meta => DateTimeOffset.FromUnixTimeSeconds(Item.Date).LocalDateTime.ToString("MMMM d, yyyy")
                            + (string.IsNullOrEmpty(Item.GameName) ? "" : "  ·  " + Item.GameName);
        public string Blurb
        {
            get
            {
                // The summary wins; otherwise a patch digest, otherwise a plain-text excerpt of
                // the body.
                if (!string.IsNullOrWhiteSpace(Item.Summary)) return Item.Summary!;
                if (IsPatch)
                {
                    var changes = NewsText.PatchSections(Item.Body).SelectMany(s => s.Value).ToList();
                    // Four changes give the version, "4 changes" and the first three joined by
                    // dots; a single change reads "1 change".
                    return "v" + Item.Version + "  ·  " + changes.Count + " change" + (changes.Count == 1 ? "" : "s")
                         + (changes.Count > 0 ? ": " + string.Join(" · ", changes.Take(3)) : "");
                }
                // Strips heading hashes and bullet marks at the start of each line.
                string plain = Regex.Replace(Item.Body ?? "", @"(?m)^\s*(#+|[-*•])\s*", "");
                // Removes bold markers and replaces Markdown links with their label; for a
                // bold-marker match group 1 is empty, so the markers vanish.
                plain = Regex.Replace(plain, @"\*\*|\[([^\]]+)\]\([^)]+\)", "$1");
                plain = Regex.Replace(plain, @"\s+", " ").Trim();
                // Caps the excerpt at 180 characters: a longer text keeps its first 179, trimmed,
                // plus an ellipsis.
                return plain.Length <= 180 ? plain : plain.Substring(0, 179).TrimEnd() + "…";
            }
        }
        private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
        private static Brush HexBrush(string hex) => new SolidColorBrush(Hex(hex));
    }

    public static class NewsText
    {
        /// <summary>
        /// Case-insensitive aliases from heading or prefix words to the canonical section names.
        /// </summary>
        private static readonly Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase)
        {
            ["new"] = "New", ["added"] = "New", ["add"] = "New", ["feature"] = "New", ["features"] = "New",
            ["improved"] = "Improved", ["improvements"] = "Improved", ["improve"] = "Improved", ["changed"] = "Improved", ["tweak"] = "Improved", ["tweaks"] = "Improved", ["balance"] = "Improved",
            ["fixed"] = "Bug fixes", ["fix"] = "Bug fixes", ["fixes"] = "Bug fixes", ["bug"] = "Bug fixes", ["bugs"] = "Bug fixes", ["bug fixes"] = "Bug fixes", ["bugfix"] = "Bug fixes",
            ["known"] = "Known issues", ["known issues"] = "Known issues",
            ["changes"] = "Changes"
        };

        /// <summary>
        /// Splits a patch body into titled sections of change lines. Known sections come first in a
        /// fixed order, then unknown headings in the order seen; sections with no lines are left
        /// out.
        /// </summary>
        public static List<KeyValuePair<string, List<string>>> PatchSections(string? body)
        {
            var order = new List<string> { "New", "Improved", "Bug fixes", "Changes", "Known issues" };
            var secs = new Dictionary<string, List<string>>();
            // Lines before any heading land in Changes.
            string cur = "Changes";
            foreach (var raw in (body ?? "").Split('\n'))
            {
                string t = raw.Trim();
                // Blank lines and lines starting with "version" and a digit are skipped.
                if (t.Length == 0 || Regex.IsMatch(t, @"^version\s+\d", RegexOptions.IgnoreCase)) continue;
                // A heading line switches the current section; its text, without a trailing colon,
                // maps through the aliases or is kept as written.
                var m = Regex.Match(t, "^#+\\s*(.+?)\\s*:?$");
                if (m.Success)
                {
                    cur = map.TryGetValue(m.Groups[1].Value, out string? h) ? h! : m.Groups[1].Value;
                    if (!order.Contains(cur)) order.Add(cur);
                    continue;
                }
                string? label = null;
                // A short prefix of letters and spaces that is in the map, like "fixed: crash on
                // exit", files the rest under that section without changing the current one. A
                // prefix not in the map leaves the line whole.
                var pre = Regex.Match(t, "^([a-z ]{2,14})\\s*:\\s*(.+)$", RegexOptions.IgnoreCase);
                // Otherwise a leading +, ~ or ! files the line under New, Improved or Bug fixes,
                // and a plain bullet mark is just removed.
                if (pre.Success && map.TryGetValue(pre.Groups[1].Value.Trim(), out string? alias)) { label = alias; t = pre.Groups[2].Value; }
                else if (t[0] == '+') { label = "New"; t = t.Substring(1).Trim(); }
                else if (t[0] == '~') { label = "Improved"; t = t.Substring(1).Trim(); }
                else if (t[0] == '!') { label = "Bug fixes"; t = t.Substring(1).Trim(); }
                else t = Regex.Replace(t, @"^[-*•]\s*", "");
                // A line that was only a marker, such as a lone "+", ends up empty and is dropped.
                if (t.Length == 0) continue;
                string bucket = label ?? cur;
                if (!secs.ContainsKey(bucket)) secs[bucket] = new List<string>();
                secs[bucket].Add(t);
            }
            return order.Where(secs.ContainsKey).Select(k => new KeyValuePair<string, List<string>>(k, secs[k])).ToList();
        }

        private static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
        private static TextBlock Para(string text, double size = 15, double top = 0)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size, LineHeight = size * 1.6, Foreground = Res("Soft"), Margin = new Thickness(0, top, 0, 12) };
            AddInlines(tb.Inlines, text);
            return tb;
        }

        private static void AddInlines(InlineCollection into, string s)
        {
            // Three alternatives: bold text in double asterisks, a Markdown link to an http or
            // https target, or a bare http or https URL.
            var re = new Regex(@"\*\*(.+?)\*\*|\[([^\]]+)\]\((https?://[^\s)]+)\)|(https?://[^\s<]+)");
            int last = 0;
            foreach (Match m in re.Matches(s))
            {
                // Plain text between matches becomes runs, so the output keeps the input's order.
                if (m.Index > last) into.Add(new Run(s.Substring(last, m.Index - last)));
                if (m.Groups[1].Success)
                {
                    into.Add(new Bold(new Run(m.Groups[1].Value)) { Foreground = Res("Fg") });
                }
                else
                {
                    // A Markdown link shows its label and opens its target; a bare URL is both
                    // label and target.
                    string label = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value;
                    string link = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
                    var h = new Hyperlink(new Run(label)) { Foreground = Res("Yellow"), Cursor = Cursors.Hand };
                    h.Click += (o, e) => Library.OpenUrl(link);
                    into.Add(h);
                }
                last = m.Index + m.Length;
            }
            if (last < s.Length) into.Add(new Run(s.Substring(last)));
        }

        private static UIElement Bullet(string text, Brush dot)
        {
            // A left column of 20 units holds the dot, and the text wraps in the second column.
            var g = new Grid { Margin = new Thickness(4, 0, 0, 7) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(new TextBlock { Text = "•", Foreground = dot, FontSize = 16, FontWeight = FontWeights.Bold });
            var t = Para(text);
            // Para's bottom margin is dropped because the grid carries the spacing.
            t.Margin = new Thickness(0);
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            return g;
        }

        public static void Render(Panel into, NewsItem item)
        {
            into.Children.Clear();
            // Patch items render as coloured section headings with a line count, such as "New
            // (3)", each followed by bulleted lines in the same colour.
            if (item.Type == "patch")
            {
                foreach (var sec in PatchSections(item.Body))
                {
                    var brush = sec.Key switch
                    {
                        "New" => Res("GreenSoft"),
                        "Improved" => Res("Yellow"),
                        "Bug fixes" => new SolidColorBrush(Color.FromRgb(255, 138, 143)),
                        _ => Res("Muted")
                    };
                    into.Children.Add(new TextBlock { Text = sec.Key + "  (" + sec.Value.Count + ")", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 8), Foreground = brush });
                    foreach (var line in sec.Value) into.Children.Add(Bullet(line, brush));
                }
                return;
            }
            var para = new List<string>();
            // Consecutive plain lines are gathered and emitted as one paragraph, keeping their
            // line breaks, when a blank line, heading, bullet or the end of the body arrives.
            void Flush() { if (para.Count > 0) { into.Children.Add(Para(string.Join("\n", para))); para.Clear(); } }
            // Carriage returns are removed so bodies with CRLF line ends split cleanly.
            foreach (var raw in (item.Body ?? "").Replace("\r", "").Split('\n'))
            {
                string t = raw.TrimEnd();
                if (t.Trim().Length == 0) { Flush(); continue; }
                Match m;
                // One to three hashes followed by whitespace make a heading; "#### x" fails this
                // test and stays paragraph text.
                if ((m = Regex.Match(t, @"^\s*#{1,3}\s+(.+)$")).Success)
                {
                    Flush();
                    var h = new TextBlock { FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Res("Fg"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 8) };
                    AddInlines(h.Inlines, m.Groups[1].Value);
                    into.Children.Add(h);
                }
                else if ((m = Regex.Match(t, @"^\s*[-*•]\s+(.+)$")).Success)
                {
                    Flush();
                    into.Children.Add(Bullet(m.Groups[1].Value, Res("Yellow")));
                }
                else para.Add(t.Trim());
            }
            // Emits any paragraph still open at the end of the body.
            Flush();
        }
    }
}
