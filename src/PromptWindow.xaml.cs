/*
 * A small modal prompt for one answer: a certificate's password (hidden) or a verification code.
 */
using System.Windows;
using System.Windows.Controls;

namespace VallaNex;

public partial class PromptWindow : Window
{
    private PromptWindow(string title, string message, bool secret)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        (secret ? (Control)AnswerBox : SecretBox).Visibility = Visibility.Collapsed;
        Loaded += (_, _) => (secret ? (Control)SecretBox : AnswerBox).Focus();
    }

    /// <summary>
    /// Returns the answer, or null when the user cancels.
    /// </summary>
    public static string? Ask(Window owner, string title, string message, bool secret)
    {
        var prompt = new PromptWindow(title, message, secret) { Owner = owner };
        if (prompt.ShowDialog() != true)
        {
            return null;
        }
        return secret ? prompt.SecretBox.Password : prompt.AnswerBox.Text.Trim();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
