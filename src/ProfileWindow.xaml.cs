using System.Windows;

namespace GalvaZa;

/// <summary>
/// Stand-in for the account profile and sign-in (not part of this program). It shows the account
/// that UserSession holds, else the one the main window resolved, or a guest, and closes.
/// </summary>
public partial class ProfileWindow : Window
{
    public ProfileWindow()
    {
        InitializeComponent();
        var email = string.IsNullOrWhiteSpace(UserSession.Email) ? Application.Current?.Properties["CurrentUserEmail"] as string : UserSession.Email;
        var plan = string.IsNullOrWhiteSpace(UserSession.Plan) ? Application.Current?.Properties["CurrentUserPlan"] as string : UserSession.Plan;
        EmailText.Text = "Email: " + (string.IsNullOrWhiteSpace(email) ? "guest" : email);
        PlanText.Text = "Plan: " + (string.IsNullOrWhiteSpace(plan) ? "FREE" : plan.ToUpperInvariant());
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
