using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// A click handled later than this after the last mouse or key input was queued while the UI
    /// thread was busy, and is dropped.
    /// </summary>
    private const int StaleNavigationClickMilliseconds = 1000;

    private static readonly Brush PrimaryNavActiveBrush = BrushFromHex("#F23728");
    private static readonly Brush PrimaryNavInactiveBrush = BrushFromHex("#4A5871");

    /// <summary>
    /// Keyed by the nav keys (Home, SavedWorksWritingCategory, Example, Template, Material, Tools,
    /// Works); the constructor fills them from the named XAML controls.
    /// </summary>
    private Dictionary<string, Button> _primaryNavButtons = new();
    private Dictionary<string, TextBlock> _primaryNavTexts = new();
    private Dictionary<string, Image> _primaryNavIcons = new();
    private Dictionary<string, string> _primaryNavDefaultIcons = new();
    private Dictionary<string, string> _primaryNavSelectedIcons = new();

    /// <summary>
    /// Page key to its panel in MainContentPanel; exactly one panel is visible at a time.
    /// </summary>
    private Dictionary<string, FrameworkElement> _pagePanels = new();

    /// <summary>
    /// Environment.TickCount-based time of the latest mouse or key input seen by the window.
    /// </summary>
    private int _lastUserInputTimestamp;
    private bool _internalScrollingPageHeightUpdatePending;

    /// <summary>
    /// Shows the page panel of <paramref name="pageKey"/> and collapses the others, then
    /// highlights the nav entry <paramref name="activeNavOverride"/>, or the one of the page key
    /// when no override is given. A key without a panel leaves the view as it is.
    /// </summary>
    private void SetActivePrimaryNav(string pageKey, string? activeNavOverride = null)
    {
        if (!_pagePanels.TryGetValue(pageKey, out var activePanel))
        {
            return;
        }

        foreach (var panel in _pagePanels.Values)
        {
            panel.Visibility = ReferenceEquals(panel, activePanel) ? Visibility.Visible : Visibility.Collapsed;
        }

        var activeNavKey = activeNavOverride ?? pageKey;
        foreach (var (navKey, text) in _primaryNavTexts)
        {
            bool isActive = string.Equals(navKey, activeNavKey, StringComparison.Ordinal);
            text.Foreground = isActive ? PrimaryNavActiveBrush : PrimaryNavInactiveBrush;
            text.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;

            var icons = isActive ? _primaryNavSelectedIcons : _primaryNavDefaultIcons;
            if (_primaryNavIcons.TryGetValue(navKey, out var icon) && icons.TryGetValue(navKey, out var iconPath))
            {
                icon.Source = new BitmapImage(new Uri(iconPath, UriKind.Relative));
            }
        }

        // The works list is read from the repository only here and on a tab click.
        if (pageKey == "Works")
        {
            RefreshSavedWorksTabStyles();
            RefreshSavedWorksOnDemand();
        }

        MainContentScrollViewer.ScrollToVerticalOffset(0);
        UpdateMainContentScrollingMode();
        ScheduleInternalScrollingPageHeightUpdate();
    }

    /// <summary>
    /// True when the click being handled came in long after the latest user input, i.e. it was
    /// queued while the UI thread was blocked and the user has moved on since.
    /// </summary>
    private bool IsStaleNavigationClick()
    {
        return unchecked(Environment.TickCount - _lastUserInputTimestamp) > StaleNavigationClickMilliseconds;
    }

    /// <summary>
    /// Records the input time of every mouse and key event the window sees, handled or not.
    /// </summary>
    private void TrackUserInputTimestamp()
    {
        _lastUserInputTimestamp = Environment.TickCount;
        AddHandler(PreviewMouseDownEvent, new MouseButtonEventHandler(OnUserInput), handledEventsToo: true);
        AddHandler(PreviewMouseUpEvent, new MouseButtonEventHandler(OnUserInput), handledEventsToo: true);
        AddHandler(PreviewKeyDownEvent, new KeyEventHandler(OnUserInput), handledEventsToo: true);
        AddHandler(PreviewKeyUpEvent, new KeyEventHandler(OnUserInput), handledEventsToo: true);
    }

    private void OnUserInput(object sender, InputEventArgs e)
    {
        _lastUserInputTimestamp = e.Timestamp;
    }

    /// <summary>
    /// Runs the page height and scrolling mode update once after layout, however many times it
    /// is asked for before then.
    /// </summary>
    private void ScheduleInternalScrollingPageHeightUpdate()
    {
        if (_internalScrollingPageHeightUpdatePending)
        {
            return;
        }

        _internalScrollingPageHeightUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _internalScrollingPageHeightUpdatePending = false;
            UpdateInternalScrollingPageHeight();
            UpdateMainContentScrollingMode();
        });
    }
}
