using System.Windows;
using System.Windows.Controls;

namespace LorviTix;

// Selection bar and hidden notice over the viewport, and the review menu builders.
public partial class MainWindow
{
    // "1 element · Wand" / "12 elementen · Wand": the count with the primary element's category.
    void RefreshSelectionBar(NativeViewer.ElementKey? primary, int count)
    {
        if (selectionBar is null || native is null) return;
        _selectionPrimary = primary;
        if (count <= 0)
        {
            selectionBar.Visibility = Visibility.Collapsed;
            ScheduleViewportBarsLayout();
            return;
        }
        var category = primary is { } key ? native.GetElementInfo(key)?.Category ?? "" : "";
        var text = count == 1 ? "1 element" : $"{count:N0} elementen";
        selectionBarCount.Text = category.Length > 0 ? $"{text} · {category}" : text;
        selectionBar.Visibility = Visibility.Visible;
        ScheduleViewportBarsLayout();
    }

    private void SelectionBarIsolate_Click(object sender, RoutedEventArgs e) => ExecuteReviewCommand(ReviewCommand.IsolateSelection);

    private void SelectionBarHide_Click(object sender, RoutedEventArgs e) => ExecuteReviewCommand(ReviewCommand.HideSelection);

    private void SelectionBarTransparent_Click(object sender, RoutedEventArgs e) => MakeSelectionTransparent();

    private void SelectionBarColor_Click(object sender, RoutedEventArgs e)
    {
        var menu = NewReviewMenu(btnBarColor, 190);
        foreach (var item in BuildUserColorItems()) menu.Items.Add(item);
        OpenToolbarMenu(menu);
    }

    private void SelectionBarSimilar_Click(object sender, RoutedEventArgs e)
    {
        if (_selectionPrimary is not { } key) return;
        var menu = NewReviewMenu(btnBarSimilar, 190);
        foreach (var item in BuildSelectSimilarItems(key)) menu.Items.Add(item);
        OpenToolbarMenu(menu);
    }

    private void SelectionBarProperties_Click(object sender, RoutedEventArgs e) => ExecuteReviewCommand(ReviewCommand.ShowProperties);

    private void SelectionBarClear_Click(object sender, RoutedEventArgs e)
    {
        native.ReplaceSelection(Array.Empty<NativeViewer.ElementKey>());
        native.Focus();
    }

    private void HiddenNoticeShowAll_Click(object sender, RoutedEventArgs e) => ExecuteReviewCommand(ReviewCommand.ShowAll);

    // Isolation outranks hidden models, which outrank hidden elements.
    void OnNativeHiddenStateChanged(NativeViewer.HiddenStateSummary state) => Dispatcher.BeginInvoke(() =>
    {
        if (hiddenNotice is null) return;
        string? text = state.IsolationActive ? "Isolatie actief"
            : state.HiddenModels > 0 ? (state.HiddenModels == 1 ? "1 model verborgen" : $"{state.HiddenModels:N0} modellen verborgen")
            : state.HiddenElements > 0 ? (state.HiddenElements == 1 ? "1 element verborgen" : $"{state.HiddenElements:N0} elementen verborgen")
            : null;
        if (text is not null) hiddenNoticeText.Text = text;
        hiddenNotice.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        ScheduleViewportBarsLayout();
    });

    void RefreshSectionButtonState()
    {
        if (btnTbSection is null || native is null) return;
        btnTbSection.Tag = native.SectionActive || native.SectionPlacementActive ? "on" : null;
    }

    void StandardView(NativeViewer.StandardView view)
    {
        native.SetStandardView(view);
        native.Focus();
    }

    // Small flat button for the inline actions of a model row.
    static Button NewInlineButton(string text, string toolTip, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = toolTip,
            FontSize = 10.5,
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(4, 0, 0, 0),
            Background = Br("#ffffff"),
            BorderBrush = Br("#c2ccd6"),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        button.Click += click;
        return button;
    }

    void AddMenuItem(ContextMenu menu, string header, string gesture, ReviewCommand command, bool enabled, NativeViewer.ReviewContextHit? hit) =>
        AddMenuEntry(menu, header, gesture, enabled, null!, () => ExecuteReviewCommand(command, true, hit), command);

    void AddReviewMenuItem(ContextMenu menu, string header, string gesture, ReviewCommand command,
        bool enabled, string icon, bool toolIcon, string toolTip) =>
        AddMenuEntry(menu, header, gesture, enabled, toolTip, () => ExecuteReviewCommand(command), command);
}
