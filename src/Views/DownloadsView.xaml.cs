using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PribeVo.Core;

namespace PribeVo.Views;

/// <summary>What is queued, downloading, paused or installing.</summary>
public partial class DownloadsView : UserControl
{
    public DownloadsView()
    {
        InitializeComponent();
        Library.ActivityChanged += () => Dispatcher.InvokeAsync(Fill);
        Loaded += (_, _) => Fill();
    }

    void Fill()
    {
        var busy = Library.Games.Where(g => g.ShowProgress).ToList();
        Items.ItemsSource = busy;
        Empty.Visibility = busy.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Action_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is GameVM g) Library.PrimaryAction(g);
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is GameVM g) Library.Cancel(g);
    }
}
