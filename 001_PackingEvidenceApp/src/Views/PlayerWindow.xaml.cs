using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Localization;

namespace PackingEvidence.App.Views;

/// <summary>
/// Plays a package's preview with the wall-clock time of each moment. The preview's time zero is
/// outputStartUtc and its gaps were bridged at their real length, so time in the video and time
/// on the clock run together.
/// </summary>
public partial class PlayerWindow : Window
{
    private readonly DateTimeOffset outputStartUtc;
    private readonly IReadOnlyList<FootageGap> gaps;
    private readonly DispatcherTimer timer;
    private bool playing = true;
    // Set while the timer moves the slider, so only the user's moves seek.
    private bool following;

    public PlayerWindow(string videoPath, string title, DateTimeOffset outputStartUtc, IReadOnlyList<FootageGap> gaps)
    {
        InitializeComponent();
        Title = title;
        this.outputStartUtc = outputStartUtc;
        this.gaps = gaps;
        GapNote.Text = L.T("export.gap");
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => ShowPosition(), Dispatcher);
        Media.Source = new Uri(System.IO.Path.GetFullPath(videoPath));
        Loaded += (_, _) =>
        {
            Media.Play();
            timer.Start();
        };
        Closed += (_, _) =>
        {
            timer.Stop();
            Media.Close();
        };
    }

    private void ShowPosition()
    {
        var position = Media.Position;
        following = true;
        Position.Value = position.TotalSeconds;
        following = false;
        var at = outputStartUtc + position;
        Clock.Text = at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        GapNote.Visibility = gaps.Any(g => g.StartUtc <= at && at < g.EndUtc) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Media_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (Media.NaturalDuration.HasTimeSpan)
            Position.Maximum = Media.NaturalDuration.TimeSpan.TotalSeconds;
    }

    private void Media_MediaEnded(object sender, RoutedEventArgs e)
    {
        Media.Pause();
        playing = false;
        PlayButton.Content = "\u25B6";
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Play after the end starts again from the beginning.
        if (!playing && Media.NaturalDuration.HasTimeSpan && Media.Position >= Media.NaturalDuration.TimeSpan)
            Media.Position = TimeSpan.Zero;
        playing = !playing;
        if (playing) Media.Play(); else Media.Pause();
        PlayButton.Content = playing ? "\u23F8" : "\u25B6";
    }

    private void Position_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!following)
            Media.Position = TimeSpan.FromSeconds(e.NewValue);
    }
}
