using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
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
        GapList.ItemsSource = gaps.Select(g =>
            L.T("detail.gap", g.StartUtc.ToLocalTime(), g.EndUtc.ToLocalTime(), g.Duration.TotalSeconds).Trim()).ToList();
        GapList.Visibility = gaps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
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
        DrawGapMarks();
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

    private void GapList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A gap that began before the preview's first frame is shown from that frame.
        if (GapList.SelectedIndex >= 0)
            Media.Position = TimeSpan.FromTicks(Math.Max(0, (gaps[GapList.SelectedIndex].StartUtc - outputStartUtc).Ticks));
        ShowPosition();
    }

    private void GapMarks_SizeChanged(object sender, SizeChangedEventArgs e) => DrawGapMarks();

    /// <summary>Red marks under the slider where the footage has no recording.</summary>
    private void DrawGapMarks()
    {
        GapMarks.Children.Clear();
        if (!Media.NaturalDuration.HasTimeSpan || Media.NaturalDuration.TimeSpan <= TimeSpan.Zero)
            return;
        var length = Media.NaturalDuration.TimeSpan.TotalSeconds;
        foreach (var gap in gaps)
        {
            var from = Math.Clamp((gap.StartUtc - outputStartUtc).TotalSeconds / length, 0, 1);
            var to = Math.Clamp((gap.EndUtc - outputStartUtc).TotalSeconds / length, 0, 1);
            var mark = new Rectangle
            {
                Width = Math.Max(2, (to - from) * GapMarks.ActualWidth),
                Height = GapMarks.Height,
                Fill = Brushes.Firebrick,
            };
            Canvas.SetLeft(mark, from * GapMarks.ActualWidth);
            GapMarks.Children.Add(mark);
        }
    }
}
