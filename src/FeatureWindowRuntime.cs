/*
 * Attaches runtime behaviour to a WPF window. It keeps the window sized and placed within the
 * desktop work area, recolours missing or near-black backgrounds, wraps oversized content in a
 * vertically scrolling host, and lets a left-button press on any non-interactive spot drag the
 * window. Attach records the window's starting Width and Height as the design size and runs Apply
 * on Loaded and on every StateChanged, while SizeChanged and LocationChanged only re-run
 * KeepInsideWorkArea. The scroll host carries a tag so later Apply calls recognise it and do not
 * wrap the content again. The scroll bar style is parsed once and cached in a static field shared
 * by all windows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace GalvaZa;

internal static class FeatureWindowRuntime
{
    /// <summary>
    /// Subtracted from each work-area dimension so a maximum-size window still leaves a small
    /// margin.
    /// </summary>
    private const double EdgePadding = 12;
    /// <summary>
    /// Frozen by BrushFromHex, so this one instance can be shared by every window that gets
    /// normalised.
    /// </summary>
    private static readonly SolidColorBrush MainBackgroundBrush = BrushFromHex("#030303");
    private static readonly SolidColorBrush TransparentBrush = new(Colors.Transparent);
    /// <summary>
    /// Null until the first BuildMinimalScrollBarStyle call, which then reuses the parsed style.
    /// </summary>
    private static Style? _minimalScrollBarStyle;

    public static void Attach(Window window, bool enableOuterScroll = true, bool harmonizeBackground = true, bool enableGlobalDrag = true)
    {
        if (window == null)
        {
            return;
        }

        // An unset Width is NaN, and NaN > 0 is false, so the size falls back to 1200 (or 800 for
        // height).
        var designWidth = window.Width > 0 ? window.Width : 1200;
        var designHeight = window.Height > 0 ? window.Height : 800;

        if (enableGlobalDrag)
        {
            EnableDragEverywhere(window);
        }

        // Captures the design size and options so each Loaded or StateChanged event re-applies
        // identical rules.
        void Apply()
        {
            try
            {
                var workArea = SystemParameters.WorkArea;
                // A 1366×728 work area gives 1354×716; the 360 and 240 floors only apply on very
                // small screens.
                var safeMaxWidth = Math.Max(360, workArea.Width - EdgePadding);
                var safeMaxHeight = Math.Max(240, workArea.Height - EdgePadding);

                window.MaxWidth = safeMaxWidth;
                window.MaxHeight = safeMaxHeight;

                // Lowering the minimum keeps MinWidth from exceeding the new MaxWidth.
                if (!double.IsNaN(window.MinWidth) && window.MinWidth > safeMaxWidth)
                {
                    window.MinWidth = safeMaxWidth;
                }

                if (!double.IsNaN(window.MinHeight) && window.MinHeight > safeMaxHeight)
                {
                    window.MinHeight = safeMaxHeight;
                }

                // Only a normal window is resized, because a maximized or minimized one gets its
                // size from the system.
                if (window.WindowState == WindowState.Normal)
                {
                    // A NaN Width fails both tests and is left alone. A design width of 1200 on a
                    // 1024-wide work area becomes min(1200, 1012) = 1012.
                    if (window.Width <= 0 || window.Width > safeMaxWidth)
                    {
                        window.Width = Math.Min(designWidth, safeMaxWidth);
                    }

                    if (window.Height <= 0 || window.Height > safeMaxHeight)
                    {
                        window.Height = Math.Min(designHeight, safeMaxHeight);
                    }
                }

                if (harmonizeBackground)
                {
                    ApplyMainWindowBackground(window);
                }

                // Runs after the background step, so the original root element is recoloured
                // before it is moved inside the transparent scroll host.
                if (enableOuterScroll)
                {
                    EnsureOuterScrollWhenNeeded(window, safeMaxWidth, safeMaxHeight, designWidth, designHeight);
                }
                KeepInsideWorkArea(window);
            }
            catch
            {
            }
        }

        window.Loaded += (_, _) => Apply();
        // Re-running on StateChanged re-clamps the size after a maximize or restore.
        window.StateChanged += (_, _) => Apply();
        // Moves and resizes only re-check position, which is cheaper than a full Apply.
        window.SizeChanged += (_, _) => KeepInsideWorkArea(window);
        window.LocationChanged += (_, _) => KeepInsideWorkArea(window);
    }

    private static void EnsureOuterScrollWhenNeeded(Window window, double maxWidth, double maxHeight, double designWidth, double designHeight)
    {
        // Transparent windows keep their content layout untouched, just as they keep their
        // background.
        if (window.AllowsTransparency)
        {
            return;
        }

        if (window.Content is not FrameworkElement content)
        {
            return;
        }

        // The tag marks content this method already wrapped, so repeated Apply calls do not nest
        // scroll hosts.
        if (content.Tag is string tag && tag == "ALSANO_RUNTIME_SCROLL_HOST")
        {
            return;
        }

        // The decision compares the design size, not the current size, with the clamped maximum.
        var needsScroll = designWidth > maxWidth || designHeight > maxHeight;
        if (!needsScroll)
        {
            return;
        }

        // Content that already scrolls somewhere inside is left as is, so no scroll viewers end up
        // nested.
        if (HasDescendantScrollViewer(content))
        {
            return;
        }

        // The content is taken off the window first: an element can have only one logical
        // parent, so the scroll viewer could not take it while the window still holds it.
        window.Content = null;
        // With horizontal scrolling disabled, the content is measured to the viewport width.
        // CanContentScroll false gives pixel-based rather than item-based scrolling.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            PanningMode = System.Windows.Controls.PanningMode.VerticalOnly,
            Background = TransparentBrush,
            Content = content,
            Focusable = false
        };
        // Registered under the ScrollBar type key, so it acts as the implicit style for scroll
        // bars beneath this viewer.
        scroll.Resources[typeof(ScrollBar)] = BuildMinimalScrollBarStyle();

        // Scrolls by the raw wheel delta, so one notch of +120 moves the view up 120 pixels.
        // Marking the event handled stops inner elements from also acting on it. When nothing can
        // scroll, the event passes through untouched.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (scroll.ScrollableHeight <= 0)
            {
                return;
            }

            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
            e.Handled = true;
        };

        var host = new Grid
        {
            Tag = "ALSANO_RUNTIME_SCROLL_HOST",
            Background = TransparentBrush
        };
        host.Children.Add(scroll);

        window.Content = host;
    }

    /// <summary>
    /// Depth-first search of the visual tree that stops at the first ScrollViewer it finds.
    /// </summary>
    private static bool HasDescendantScrollViewer(DependencyObject? root)
    {
        if (root == null)
        {
            return false;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer)
            {
                return true;
            }

            if (HasDescendantScrollViewer(child))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Public so it can also be used on its own. Attach calls it only when enableGlobalDrag is set.
    /// </summary>
    public static void EnableDragEverywhere(Window window)
    {
        if (window == null)
        {
            return;
        }

        window.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (!CanStartDrag(e.OriginalSource as DependencyObject))
            {
                return;
            }

            try
            {
                // DragMove runs a modal move loop that lasts until the button is released.
                window.DragMove();
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// Walks from the clicked element up through its visual parents, or its logical parent for a
    /// content element such as a Run, which has no visual parent. Any match along the way blocks
    /// the drag, so clicks inside controls stay with the controls.
    /// </summary>
    private static bool CanStartDrag(DependencyObject? source)
    {
        while (source != null)
        {
            // PopupRoot is not a public type, so it can only be matched by its type name.
            if (source.GetType().Name == "PopupRoot")
            {
                return false;
            }

            if (source is Popup)
            {
                return false;
            }

            if (source is FrameworkElement frameworkElement)
            {
                // A hand cursor is taken as a sign of a clickable element.
                if (frameworkElement.Cursor == Cursors.Hand)
                {
                    return false;
                }

                // Either tag lets markup opt an element and everything inside it out of window
                // dragging.
                if (frameworkElement.Tag is string tag &&
                    (tag == "NO_WINDOW_DRAG" || tag == "ALSANO_INTERACTIVE"))
                {
                    return false;
                }
            }

            if (source is TextBoxBase ||
                source is PasswordBox ||
                source is ButtonBase ||
                source is Selector ||
                source is ScrollBar ||
                source is Hyperlink ||
                source is Slider ||
                source is Thumb)
            {
                return false;
            }

            // The walk ends with a null parent above the window, and reaching it means nothing
            // blocked the drag.
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }

        return true;
    }

    /// <summary>
    /// At most one root-level element is recoloured, besides the window's own background.
    /// </summary>
    private static void ApplyMainWindowBackground(Window window)
    {
        if (window.AllowsTransparency)
        {
            return;
        }

        if (ShouldNormalizeBrush(window.Background))
        {
            window.Background = MainBackgroundBrush;
        }

        // Border derives from Decorator. Returning here stops the decorator branch from also
        // recolouring the child of a root Border that was just recoloured.
        if (window.Content is Border root && ShouldNormalizeBrush(root.Background))
        {
            root.Background = MainBackgroundBrush;
            return;
        }

        if (window.Content is Panel panel && ShouldNormalizeBrush(panel.Background))
        {
            panel.Background = MainBackgroundBrush;
            return;
        }

        // Covers a root decorator whose background was left alone, such as a non-dark Border, by
        // recolouring a Border directly inside it.
        if (window.Content is Decorator decorator)
        {
            if (decorator.Child is Border child && ShouldNormalizeBrush(child.Background))
            {
                child.Background = MainBackgroundBrush;
            }
        }
    }

    /// <summary>
    /// Null counts as unset and is replaced. A solid colour with every channel at 18 or below
    /// counts as near-black, so 16,16,16 is replaced but 32,32,32 is kept. Gradients and other
    /// brush types are never changed.
    /// </summary>
    private static bool ShouldNormalizeBrush(Brush? brush)
    {
        if (brush == null)
        {
            return true;
        }

        if (brush is SolidColorBrush solid)
        {
            var c = solid.Color;
            if (c.A == 0)
            {
                // Transparent brush is allowed to keep blur/glass background visible.
                return false;
            }

            // Any non-zero alpha is treated the same, so a half-transparent near-black brush is
            // still replaced.
            return c.R <= 18 && c.G <= 18 && c.B <= 18;
        }

        return false;
    }

    private static Style BuildMinimalScrollBarStyle()
    {
        if (_minimalScrollBarStyle is not null)
        {
            return _minimalScrollBarStyle;
        }

        // A 6-pixel bar with a rounded track and thumb. IsDirectionReversed puts the minimum at
        // the top, as for a vertical bar. The page buttons have zero opacity but still take clicks
        // for paging.
        const string styleXaml = """
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='{x:Type ScrollBar}'>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Width' Value='6'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='{x:Type ScrollBar}'>
                <Grid Background='Transparent' Width='6'>
                    <Border Background='#0C0C0C' CornerRadius='3' Margin='1,0,1,0'/>
                    <Track x:Name='PART_Track' IsDirectionReversed='True'>
                        <Track.DecreaseRepeatButton>
                            <RepeatButton Command='{x:Static ScrollBar.PageUpCommand}'
                                          Background='Transparent'
                                          BorderThickness='0'
                                          Focusable='False'
                                          Opacity='0'/>
                        </Track.DecreaseRepeatButton>
                        <Track.Thumb>
                            <Thumb>
                                <Thumb.Template>
                                    <ControlTemplate TargetType='{x:Type Thumb}'>
                                        <Border Background='#1E1E1E'
                                                CornerRadius='3'
                                                Margin='1,2,1,2'/>
                                    </ControlTemplate>
                                </Thumb.Template>
                            </Thumb>
                        </Track.Thumb>
                        <Track.IncreaseRepeatButton>
                            <RepeatButton Command='{x:Static ScrollBar.PageDownCommand}'
                                          Background='Transparent'
                                          BorderThickness='0'
                                          Focusable='False'
                                          Opacity='0'/>
                        </Track.IncreaseRepeatButton>
                    </Track>
                </Grid>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>
""";

        _minimalScrollBarStyle = (Style)XamlReader.Parse(styleXaml);
        return _minimalScrollBarStyle;
    }

    /// <summary>
    /// Only a normal-state window is moved. The right and bottom checks use the rendered
    /// ActualWidth and ActualHeight.
    /// </summary>
    private static void KeepInsideWorkArea(Window window)
    {
        try
        {
            if (window.WindowState != WindowState.Normal)
            {
                return;
            }

            var workArea = SystemParameters.WorkArea;
            if (window.Left < workArea.Left)
            {
                window.Left = workArea.Left;
            }

            if (window.Top < workArea.Top)
            {
                window.Top = workArea.Top;
            }

            if (window.Left + window.ActualWidth > workArea.Right)
            {
                // A window wider than the work area is pinned to the left edge. With a work area
                // of 0 to 1366 and ActualWidth 1400, 1366 − 1400 = −34, so Max returns 0.
                window.Left = Math.Max(workArea.Left, workArea.Right - window.ActualWidth);
            }

            if (window.Top + window.ActualHeight > workArea.Bottom)
            {
                window.Top = Math.Max(workArea.Top, workArea.Bottom - window.ActualHeight);
            }
        }
        catch
        {
        }
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        // ColorConverter returns an object, so the result is cast to Color before the brush is
        // built.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }
}
