using System.Windows;

namespace GalvaZa;

/// <summary>
/// Stand-in for the account profile and sign-in (not part of this program). It shows the account
/// that UserSession holds, or a guest, and closes.
/// </summary>
public partial class ProfileWindow : Window
{
    public ProfileWindow()
    {
        InitializeComponent();
        EmailText.Text = "Email: " + (string.IsNullOrWhiteSpace(UserSession.Email) ? "guest" : UserSession.Email);
        PlanText.Text = "Plan: " + (string.IsNullOrWhiteSpace(UserSession.Plan) ? "FREE" : UserSession.Plan.ToUpperInvariant());
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
