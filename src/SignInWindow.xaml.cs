/*
 * Asks for the Apple ID and password to sign in with, filled from the remembered account when one
 * is saved, and whether to remember them on this PC.
 */
using System.Windows;

namespace VallaNex;

public partial class SignInWindow : Window
{
    public SignInWindow(string? savedAppleId, string? savedPassword)
    {
        InitializeComponent();
        AppleIdBox.Text = savedAppleId ?? "";
        PasswordBox.Password = savedPassword ?? "";
        RememberBox.IsChecked = savedAppleId is not null;
        Loaded += (_, _) => AppleIdBox.Focus();
    }

    public string AppleId => AppleIdBox.Text.Trim();

    public string Password => PasswordBox.Password;

    public bool Remember => RememberBox.IsChecked == true;

    private void SignIn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
