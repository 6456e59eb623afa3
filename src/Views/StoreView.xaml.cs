/*
 * Store page that fetches the game list from Api.Store, wraps each game in a StoreItem and shows
 * tiles filtered by a case-insensitive name match. Non-quiet refreshes are throttled to one per
 * five minutes through the loaded timestamp. Quiet refreshes always fetch, but keep the current
 * list on failure. Covers load after the tiles are shown, and StoreItem raises PropertyChanged for
 * Cover so bound tiles update when each image arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PribeVo.Core;

namespace PribeVo.Views;

public partial class StoreView : UserControl
{
    /// <summary>
    /// MinValue means never loaded or the last load failed, so the next Refresh always fetches.
    /// </summary>
    DateTime loaded = DateTime.MinValue;
    List<StoreItem> all = new();
    /// <summary>
    /// An empty filter matches every name, because Contains with an empty string is true.
    /// </summary>
    string filter = "";

    public StoreView() { InitializeComponent(); }

    public async void Refresh(bool quiet = false)
    {
        // As the news page: a non-quiet refresh within five minutes does nothing.
        if (!quiet && (DateTime.Now - loaded).TotalMinutes < 5) return;
        loaded = DateTime.Now;
        // A quiet refresh with games already on screen leaves the status hidden.
        if (!quiet || all.Count == 0) { Status.Text = "Loading..."; Status.Visibility = Visibility.Visible; }

        var r = await Api.Store();
        if (!r.Ok)
        {
            if (quiet && all.Count > 0) return; // keep what is on screen
            // Resetting loaded lets the next non-quiet Refresh retry at once instead of waiting
            // five minutes.
            Status.Text = r.Message; loaded = DateTime.MinValue; return;
        }
        // A null game list is treated as an empty store.
        all = (r.Games ?? new()).Select(g => new StoreItem { Info = g }).ToList();
        Show();
        // Cover loads are not awaited, so tiles appear before their images.
        foreach (var s in all) _ = LoadCover(s);
    }

    static async Task LoadCover(StoreItem s) => s.Cover = await Images.Load(s.Info.Cover, 400);

    /// <summary>Narrows the tiles to the games whose name holds the text.</summary>
    public void Filter(string text)
    {
        filter = (text ?? "").Trim();
        // Before the first load there is nothing to narrow, and the loading text stays.
        if (all.Count > 0) Show();
    }

    void Show()
    {
        var shown = all.Where(s => s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Tiles.ItemsSource = shown;
        // Text depends on whether the store itself is empty, and is only visible when nothing is
        // shown. For example, three games and filter "xyz" give No games match "xyz".
        Status.Text = all.Count == 0 ? "The store is empty right now." : "No games match \"" + filter + "\".";
        Status.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Tile_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose element is not bound to a StoreItem are ignored.
        if (((FrameworkElement)sender).DataContext is not StoreItem s) return;
        if (s.Info.Owned) MainWindow.Instance.Navigate("library", s.Info.Slug);
        else Library.OpenUrl(!string.IsNullOrEmpty(s.Info.BuyUrl) ? s.Info.BuyUrl : s.Info.StoreUrl);
    }
}

public class StoreItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public GameInfo Info { get; set; }

    BitmapImage cover;
    public BitmapImage Cover
    {
        get => cover;
        set
        {
            cover = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Cover)));
        }
    }

    public string Name => Info.Name;
    public string Tagline => Info.Tagline;
    /// <summary>
    /// A null genre becomes an empty string.
    /// </summary>
    public string Genre => (Info.Genre ?? "").ToUpperInvariant();

    public bool OnSale => Info.OnSale;
    /// <summary>
    /// SalePct 25 gives "SALE -25%".
    /// </summary>
    public string RibbonText => "SALE -" + Info.SalePct + "%";
    public string PctText => "-" + Info.SalePct + "%";
    public string WasText => Format.Price(Info.PriceCents);

    /// <summary>
    /// Ownership wins over price. Games not for sale show Coming soon for status "coming_soon" and
    /// Free demo otherwise; the rest show the current price.
    /// </summary>
    public string PriceText => Info.Owned ? "In your library"
        : !Info.ForSale ? (Info.Status == "coming_soon" ? "Coming soon" : "Free demo")
        : Format.Price(Info.PriceNowCents);
}
