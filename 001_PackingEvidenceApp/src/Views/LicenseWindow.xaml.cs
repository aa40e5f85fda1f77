using System.Windows;
using PackingEvidence.Core.Licensing;
using PackingEvidence.Core.Localization;

namespace PackingEvidence.App.Views;

/// <summary>The licence status, this PC's ID to send for a code, and the place to enter the code.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseService license;
    private readonly bool trialAvailable;

    /// <param name="trialAvailable">
    /// True when the window stands at start in place of the program, whose trial is over: a code
    /// that unlocks it then closes the window, so the start goes on.
    /// </param>
    public LicenseWindow(LicenseService license, bool trialAvailable, Window? owner = null)
    {
        InitializeComponent();
        this.license = license;
        this.trialAvailable = trialAvailable;
        Owner = owner;
        if (owner is null)
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowStatus(license.Status(refresh: true));
    }

    private void ShowStatus(LicenseStatus status)
    {
        StatusMessage.Text = status.Message;
        PcId.Text = status.PcId;
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(PcId.Text);

    private void Redeem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var status = license.Redeem(Code.Text);
            ShowStatus(status);
            Code.Clear();
            Error.Text = "";
            if (trialAvailable && !status.Locked)
                DialogResult = true;
        }
        catch (LicenseException ex)
        {
            Error.Text = ex.Message;
        }
    }
}
