using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PribeVo.Core;

namespace PribeVo.Views;

public partial class NewsView : UserControl
{
    DateTime loaded = DateTime.MinValue;
    List<NewsCard> all = new();
    string filter = "";
    NewsCard open;

    public NewsView() { InitializeComponent(); }

    public async void Refresh(bool quiet = false)
    {
        // A non-quiet refresh within five minutes of the last one does nothing; a quiet call
        // always goes through.
        if (!quiet && (DateTime.Now - loaded).TotalMinutes < 5) return;
        loaded = DateTime.Now;
        // A quiet refresh only shows the loading text when there is nothing on screen yet.
        if (!quiet || all.Count == 0) { Status.Text = "Loading..."; Status.Visibility = Visibility.Visible; }

        var r = await Api.News();
        if (!r.Ok)
        {
            if (quiet && all.Count > 0) return; // keep what is on screen
            // Resetting the timestamp lets the next non-quiet refresh retry at once instead of
            // waiting five minutes.
            Status.Text = r.Message; loaded = DateTime.MinValue; return;
        }
        all = (r.News ?? new()).Select(n => new NewsCard { Item = n }).ToList();
        Show();
        // Pictures load after the feed is shown and are not awaited, so cards appear first and
        // fill in images later.
        foreach (var c in all)
            if (!string.IsNullOrEmpty(c.Item.Image)) _ = LoadPicture(c);
    }

    static async System.Threading.Tasks.Task LoadPicture(NewsCard c)
    {
        // A failed picture leaves Picture null; the article view then hides its image box.
        try { c.Picture = await Images.Load(c.Item.Image, 1200); } catch { }
    }

    void Show()
    {
        // An empty filter means all tabs; otherwise Type must match the tab's Tag exactly.
        var rest = all.Where(c => filter == "" || c.Item.Type == filter).ToList();
        // The featured post is the first non-patch item in the filtered list; on the patch tab
        // there may be none.
        var hero = rest.FirstOrDefault(c => !c.IsPatch);
        if (hero != null) rest.Remove(hero);

        Hero.DataContext = hero;
        Hero.Visibility = hero == null ? Visibility.Collapsed : Visibility.Visible;

        Cards.ItemsSource = rest;
        Status.Text = filter == "patch"
            ? "No patch notes yet."
            : "No news yet. Posts you write on the website (Admin > News) show up here.";
        // The empty message only shows when neither a featured post nor any card is left.
        Status.Visibility = hero == null && rest.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Tab_Checked(object sender, RoutedEventArgs e)
    {
        filter = ((FrameworkElement)sender).Tag as string ?? "";
        // Checked can fire while the XAML is still initialising, before the other controls are
        // ready.
        if (IsLoaded) { Back_Click(null, null); Show(); }
    }

    void Item_Click(object sender, RoutedEventArgs e)
    {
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

        // Picture may still be loading when the article opens; it is read once here and not
        // updated later.
        AImage.Source = c.Picture;
        AImageBox.Visibility = c.Picture != null ? Visibility.Visible : Visibility.Collapsed;

        NewsText.Render(ABody, n);

        // The game button only shows when the post names a game that is in the local library.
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
        var path = open?.Item.Url;
        if (!string.IsNullOrEmpty(path)) Library.OpenUrl(path);
        else Library.OpenUrl("https://publisher.example/news.php");
    }

    void OpenGame_Click(object sender, RoutedEventArgs e)
    {
        if (open != null) MainWindow.Instance.Navigate("library", open.Item.Game);
    }
}
