/*
 * Sizes the home feed's grid cards to the control's current width. OnLoaded and OnSizeChanged both
 * pass the width to UpdateResponsiveLayout. It picks a column count and card width, then writes
 * them to the container widths, the two card-size dependency properties and the grid's item style.
 * OnFeedTabClick forwards a clicked button's Tag to the view model's SelectedFeedTab.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Rennofen.WinUI.Models;
using System;

namespace Rennofen.WinUI.Controls;

/// <summary>
/// 首页视图（内容 Feed：时光轴列表）。
/// 切换标签写回 MainViewModel.SelectedFeedTab，卡片尺寸随可用宽度自适应。
/// </summary>
public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Layout values in pixels; the column count always stays between MinColumns and MaxColumns.
    /// </summary>
    private const double HorizontalSafeMargin = 52;
    private const double CardGap = 18;
    private const double MinCardWidth = 236;
    private const double PreferredCardWidth = 276;
    private const double MaxCardWidth = 300;
    private const int MinColumns = 2;
    private const int MaxColumns = 6;

    public HomeView()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Default of 280 applies only until the first layout pass with a positive width overwrites it.
    /// </summary>
    public static readonly DependencyProperty FeatureCardWidthProperty =
        DependencyProperty.Register(
            nameof(FeatureCardWidth),
            typeof(double),
            typeof(HomeView),
            new PropertyMetadata(280.0));

    public double FeatureCardWidth
    {
        get { return (double)GetValue(FeatureCardWidthProperty); }
        set { SetValue(FeatureCardWidthProperty, value); }
    }

    public static readonly DependencyProperty FeatureCardHeightProperty =
        DependencyProperty.Register(
            nameof(FeatureCardHeight),
            typeof(double),
            typeof(HomeView),
            new PropertyMetadata(158.0));

    public double FeatureCardHeight
    {
        get { return (double)GetValue(FeatureCardHeightProperty); }
        set { SetValue(FeatureCardHeightProperty, value); }
    }

    /// <summary>
    /// 列表顶部切换按钮回调。
    /// </summary>
    private void OnFeedTabClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored unless the button's Tag is a string and the DataContext is a
        // MainViewModel.
        if (sender is Button button && button.Tag is string tab)
        {
            if (DataContext is ViewModels.MainViewModel vm)
            {
                vm.SelectedFeedTab = tab;
            }
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateResponsiveLayout(ActualWidth);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout(e.NewSize.Width);
    }

    private void UpdateResponsiveLayout(double width)
    {
        // Skips zero or negative widths, such as before the control has been measured, so the
        // sizes keep their last values.
        if (width <= 0)
            return;

        // 508 为内容区最小可用宽度；其余情况减去两侧安全边距。
        double usableWidth = Math.Max(508, width - HorizontalSafeMargin);
        double preferredColumnWidth = PreferredCardWidth + CardGap;
        // For a width of 1000, usableWidth is 948 and 948 / 294 floors to 3 columns. Each card is
        // then floor(948 / 3 - 18) = 298, which is under MaxCardWidth.
        int columns = Math.Clamp((int)Math.Floor(usableWidth / preferredColumnWidth), MinColumns, MaxColumns);
        double availableCardWidth = Math.Floor(usableWidth / columns - CardGap);
        double cardWidth = availableCardWidth;

        cardWidth = Math.Min(cardWidth, MaxCardWidth);
        while (columns > MinColumns && cardWidth < MinCardWidth)
        {
            columns--;
            cardWidth = Math.Floor(usableWidth / columns - CardGap);
        }
        // Final clamp keeps the width within 236–300 whatever the loop produced.
        cardWidth = Math.Clamp(cardWidth, MinCardWidth, MaxCardWidth);

        double panelWidth = Math.Floor(usableWidth);
        HeaderContainer.Width = panelWidth;
        ContentContainer.Width = panelWidth;

        FeatureCardWidth = cardWidth;
        // Height keeps a fixed 0.565 ratio, so a width of 298 gives round(168.37) = 168.
        FeatureCardHeight = Math.Round(cardWidth * 0.565);

        // A new Style is built on each pass and replaces the previous one, carrying the current
        // card width and the gap as its right margin.
        var itemStyle = new Style(typeof(GridViewItem));
        itemStyle.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, CardGap, 20)));
        itemStyle.Setters.Add(new Setter(WidthProperty, cardWidth));
        itemStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        itemStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        FeedGridView.ItemContainerStyle = itemStyle;
    }
}
