using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PribeVo.Core;

namespace PribeVo.Views;

public class StoreItem : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public GameInfo Info { get; set; }

    BitmapImage cover;
    public BitmapImage Cover
    {
        get => cover;
        set
        {
            cover = value;
            // Raised on every set, so a cover loaded after binding still shows up.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Cover)));
        }
    }

    public string Name => Info.Name;
    public string Tagline => Info.Tagline;
    /// <summary>
    /// A null genre shows as empty text.
    /// </summary>
    public string Genre => (Info.Genre ?? "").ToUpperInvariant();

    public bool OnSale => Info.OnSale;
    public string RibbonText => "SALE -" + Info.SalePct + "%";
    public string PctText => "-" + Info.SalePct + "%";
    public string WasText => Format.Price(Info.PriceCents);

    /// <summary>
    /// Owned wins over every other state; a game not for sale shows "Coming soon" only for status
    /// "coming_soon", and "Free demo" otherwise.
    /// </summary>
    public string PriceText => Info.Owned ? "In your library"
        : !Info.ForSale ? (Info.Status == "coming_soon" ? "Coming soon" : "Free demo")
        : Format.Price(Info.PriceNowCents);
}
