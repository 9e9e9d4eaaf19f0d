using System.Windows;

namespace GalvaZa;

/// <summary>
/// Stand-in for the purchase flow (a billing service, not part of this program). It names the
/// product that a locked feature needs and the current plan and account, then closes. It unlocks
/// nothing and never changes the plan.
/// </summary>
public partial class UpgradeToProWindow : Window
{
    public UpgradeToProWindow(string featureLabel, string currentPlan, string currentUserEmail, string? checkoutUrl, string productName)
    {
        InitializeComponent();
        FeatureText.Text = $"{featureLabel} requires {productName}.";
        PlanText.Text = "Current plan: " + (string.IsNullOrWhiteSpace(currentPlan) ? "FREE" : currentPlan.ToUpperInvariant());
        AccountText.Text = "Account: " + (string.IsNullOrWhiteSpace(currentUserEmail) ? "local session / guest" : currentUserEmail);
    }

    public static bool? ShowForFeature(Window owner, string featureLabel, string currentPlan, string currentUserEmail, string? checkoutUrl, string productName)
    {
        return new UpgradeToProWindow(featureLabel, currentPlan, currentUserEmail, checkoutUrl, productName) { Owner = owner }.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
