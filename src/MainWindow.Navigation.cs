using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace welvatia;

public partial class MainWindow
{
    // A click handled this long after the last input was queued while the UI thread was busy,
    // and is dropped.
    private const int StaleNavigationClickMilliseconds = 1000;

    private static readonly Brush PrimaryNavActiveBrush = BrushFromHex("#F23728");
    private static readonly Brush PrimaryNavInactiveBrush = BrushFromHex("#4A5871");

    private Dictionary<string, Button> _primaryNavButtons = new();
    private Dictionary<string, TextBlock> _primaryNavTexts = new();
    private Dictionary<string, Image> _primaryNavIcons = new();
    private Dictionary<string, string> _primaryNavDefaultIcons = new();
    private Dictionary<string, string> _primaryNavSelectedIcons = new();

    private Dictionary<string, FrameworkElement> _pagePanels = new();

    private int _lastUserInputTimestamp;
    private bool _internalScrollingPageHeightUpdatePending;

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

    private bool IsStaleNavigationClick()
    {
        return unchecked(Environment.TickCount - _lastUserInputTimestamp) > StaleNavigationClickMilliseconds;
    }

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
