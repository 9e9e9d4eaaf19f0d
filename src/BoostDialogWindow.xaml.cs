/*
 * A themed message dialog that fills its title, header, sub-header, message and button labels from
 * constructor arguments, then recolours a badge, accent bar and OK button by risk level. The two
 * shorter constructors chain into the full one, defaulting the level to INFO and keeping a visible
 * Cancel button. The full constructor sets text first and ApplyRiskTheme last, so the colours land
 * on elements that already exist. The caller reads the outcome through DialogResult, which the OK
 * and close handlers set before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GalvaZa;

public partial class BoostDialogWindow : Window
{
    public BoostDialogWindow(string appTitle, string header, string sub, string message) : this(appTitle, header, sub, message, "INFO", "OK — Understood", "Cancel", true)
    {
    }

    public BoostDialogWindow(string appTitle, string header, string sub, string message, string riskLevel) : this(appTitle, header, sub, message, riskLevel, "OK — Understood", "Cancel", true)
    {
    }

    /// <summary>
    /// Runs InitializeComponent first because every named element assigned below is created by it
    /// and would still be null before.
    /// </summary>
    public BoostDialogWindow(string appTitle, string header, string sub, string message, string riskLevel, string okButtonText, string cancelButtonText, bool showCancelButton)
    {
        InitializeComponent();

        // Null, empty or whitespace-only arguments fall back to fixed defaults, so no text field
        // is ever left blank; only the app title is upper-cased.
        DialogAppTitleText.Text = string.IsNullOrWhiteSpace(appTitle) ? "ALSANO" : appTitle.ToUpperInvariant();
        DialogHeaderText.Text = string.IsNullOrWhiteSpace(header) ? "Information" : header;
        DialogSubText.Text = string.IsNullOrWhiteSpace(sub) ? "AlsaNo detail panel" : sub;
        DialogMessageText.Text = string.IsNullOrWhiteSpace(message) ? "No details available." : message;
        OkButton.Content = string.IsNullOrWhiteSpace(okButtonText) ? "OK — Understood" : okButtonText;
        CancelButton.Content = string.IsNullOrWhiteSpace(cancelButtonText) ? "Cancel" : cancelButtonText;
        // Collapsed rather than Hidden, so a hidden Cancel button takes no layout space.
        CancelButton.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;

        ApplyRiskTheme(riskLevel);
    }

    private void ApplyRiskTheme(string riskLevel)
    {
        // Trimming and upper-casing makes matching forgiving: " low risk " becomes "LOW RISK" and
        // gets the SAFE badge, and a null level is treated as INFO.
        var normalized = (riskLevel ?? "INFO").Trim().ToUpperInvariant();

        string bg;
        string border;
        string fg;
        string badgeText;

        switch (normalized)
        {
            case "SAFE":
            case "LOW RISK":
                bg = "#07120A";
                border = "#10351F";
                fg = "#00E676";
                badgeText = "SAFE";
                break;
            case "ADMIN":
                bg = "#12080C";
                border = "#2A1018";
                fg = "#FF6FA0";
                badgeText = "ADMIN REQUIRED";
                break;
            case "MODERATE":
            case "WARNING":
                bg = "#120A00";
                border = "#2A1800";
                fg = "#FFB15B";
                badgeText = "WARNING";
                break;
            case "HIGH IMPACT":
            case "DANGEROUS":
                bg = "#160707";
                border = "#3A1414";
                fg = "#FF5B5B";
                badgeText = "HIGH IMPACT";
                break;
            // Any unrecognised level, "INFO" included, ends up here with the grey INFO palette.
            default:
                bg = "#0B0B0B";
                border = "#1A1A1A";
                fg = "#606060";
                badgeText = "INFO";
                break;
        }

        var accentColor = (Color)ColorConverter.ConvertFromString(fg);

        // Risk badge
        RiskBadgeBorder.Background = BrushFromHex(bg);
        RiskBadgeBorder.BorderBrush = BrushFromHex(border);
        RiskBadgeText.Foreground = BrushFromHex(fg);
        RiskBadgeText.Text = badgeText;
        RiskDot.Fill = BrushFromHex(fg);

        // Accent bar gradient
        AccentBar.Background = new LinearGradientBrush(
            accentColor,
            Color.FromArgb(60, accentColor.R, accentColor.G, accentColor.B),
            new System.Windows.Point(0, 0.5),
            new System.Windows.Point(1, 0.5));

        // Glow under accent bar
        if (AccentBar.Effect is DropShadowEffect glow)
        {
            glow.Color = accentColor;
            // INFO is the only badge whose glow is hidden; every other level shows it at 0.6.
            glow.Opacity = badgeText == "INFO" ? 0 : 0.6;
        }

        // Colorize the OK button border + glow to match risk level
        OkButton.Foreground = BrushFromHex(fg);
        OkButton.BorderBrush = BrushFromHex(fg);
        OkButton.BorderThickness = new Thickness(1.5);
        var bgColor = (Color)ColorConverter.ConvertFromString(bg);
        // Each background string has six hex digits, so ConvertFromString yields alpha 255; for
        // "#07120A", Max(255, 8) keeps it fully opaque.
        OkButton.Background = new SolidColorBrush(Color.FromArgb(
            Math.Max(bgColor.A, (byte)8),
            bgColor.R,
            bgColor.G,
            bgColor.B));
        OkButton.Effect = new DropShadowEffect
        {
            Color = accentColor,
            BlurRadius = 14,
            ShadowDepth = 0,
            Opacity = badgeText == "INFO" ? 0 : 0.22
        };
    }

    /// <summary>
    /// ConvertFromString throws on a malformed string, so every colour passed here must be a valid
    /// hex code.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));

    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the drag starts only while it is
        // pressed.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog; a window
        // opened with Show throws here.
        DialogResult = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The close button reports false, so the caller sees a refusal rather than an acceptance.
        DialogResult = false;
        Close();
    }
}
