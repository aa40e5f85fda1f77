using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using PackingEvidence.Core.Localization;
using ZXing;
using ZXing.OneD;

namespace PackingEvidence.App.Services;

/// <summary>
/// A printed sheet of the command codes the input router accepts, for stations whose scanner
/// is their only input.
/// </summary>
public static class CommandSheet
{
    private static readonly string[] Commands = ["@START", "@STOP", "@FINISH", "@UNDO", "@RETURN", "@HOLD"];
    // 2 device-independent units are 1/48 inch, about half a millimetre a module: wide enough for
    // any hand scanner at a short distance.
    private const double ModuleWidth = 2;
    private const double BarHeight = 64;

    public static void Print(Window owner)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;
        var document = new FlowDocument
        {
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            // One column across the page, not the two a wide page would get.
            ColumnWidth = double.PositiveInfinity,
            PagePadding = new Thickness(48),
            FontFamily = owner.FontFamily,
        };
        document.Blocks.Add(new Paragraph(new Run(L.T("commands.title"))) { FontSize = 20, FontWeight = FontWeights.Bold });
        foreach (var command in Commands)
        {
            document.Blocks.Add(new Paragraph(new Run(L.T("commands." + command[1..].ToLowerInvariant())))
            {
                FontSize = 14,
                Margin = new Thickness(0, 20, 0, 4),
                KeepWithNext = true,
            });
            document.Blocks.Add(new BlockUIContainer(Barcode(command)));
        }
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, L.T("commands.title"));
    }

    /// <summary>The Code 128 symbol as black bars, with its text under it.</summary>
    private static FrameworkElement Barcode(string text)
    {
        // Width 0 asks for the smallest symbol: one matrix column per module, quiet zones included.
        var matrix = new Code128Writer().encode(text, BarcodeFormat.CODE_128, 0, 1);
        var bars = new Canvas { Width = matrix.Width * ModuleWidth, Height = BarHeight };
        for (var x = 0; x < matrix.Width; x++)
        {
            if (!matrix[x, 0])
                continue;
            var start = x;
            while (x + 1 < matrix.Width && matrix[x + 1, 0])
                x++;
            var bar = new Rectangle { Width = (x - start + 1) * ModuleWidth, Height = BarHeight, Fill = Brushes.Black };
            Canvas.SetLeft(bar, start * ModuleWidth);
            bars.Children.Add(bar);
        }
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                bars,
                new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), HorizontalAlignment = HorizontalAlignment.Center },
            },
        };
    }
}
