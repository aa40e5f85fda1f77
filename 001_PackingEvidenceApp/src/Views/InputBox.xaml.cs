using System.Windows;

namespace PackingEvidence.App.Views;

/// <summary>Asks for one line of text.</summary>
public partial class InputBox : Window
{
    private InputBox(Window owner, string prompt, string title)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;
        Prompt.Text = prompt;
        Loaded += (_, _) => Answer.Focus();
    }

    /// <summary>The text entered, or null when cancelled.</summary>
    public static string? Show(Window owner, string prompt, string title)
    {
        var box = new InputBox(owner, prompt, title);
        return box.ShowDialog() == true ? box.Answer.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
