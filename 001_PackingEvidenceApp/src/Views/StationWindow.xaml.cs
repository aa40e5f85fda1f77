using System.ComponentModel;
using System.Windows;
using PackingEvidence.App.ViewModels;
using PackingEvidence.Core.Localization;

namespace PackingEvidence.App.Views;

/// <summary>
/// The operator's screen on the station's own monitor. It takes no input itself: the station's
/// scanners and keypads reach the station through Raw Input whatever window has the focus.
/// </summary>
public partial class StationWindow : Window
{
    public StationWindow(StationViewModel vm)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;
        ShowTexts();
        // The bound texts follow the language at the next refresh; these fixed ones are set again
        // when it changes.
        L.Changed += ShowTexts;
        Closed += (_, _) => L.Changed -= ShowTexts;
    }

    public StationViewModel ViewModel { get; }

    /// <summary>
    /// Only the App closes a station window. Closed by hand it is hidden, and "View larger
    /// screens" shows it again.
    /// </summary>
    public bool AllowClose { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void ShowTexts()
    {
        ManualTitle.Text = L.T("station.manualTitle");
        ManualHint.Text = L.T("station.manualHint");
        StopTitle.Text = L.T("station.stopTitle");
        StopHint.Text = L.T("station.stopHint");
    }
}
