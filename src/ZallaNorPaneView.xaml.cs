/*
 * Code-behind for the pane's view, which watches whichever view model is the DataContext. It uses
 * that view model's property changes to resize a floating host window and to scroll the layer
 * preview card into view when the preview appears. The subscription follows DataContextChanged and
 * Loaded and is dropped on Unloaded, so one view model is observed at a time. Search boxes get
 * keyboard shortcuts that pass focus to their lists. The mouse wheel goes to the outer scroll
 * viewer unless an inner one can still move. The sign-in buttons read the password box directly
 * and pass its text to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ArcGIS.Desktop.Framework.Controls;

namespace ZallaNor.ArcGISPro;

public partial class ZallaNorPaneView : UserControl
{
    #region floating container

    private System.ComponentModel.INotifyPropertyChanged? _observedViewModel;
    /// <summary>
    /// Set after the first enlargement, so later calls only refresh the minimum size and never
    /// resize the window again.
    /// </summary>
    private bool _floatingSizeApplied;

    public ZallaNorPaneView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => ObserveViewModel(DataContext as System.ComponentModel.INotifyPropertyChanged);
        Loaded += (_, _) =>
        {
            ObserveViewModel(DataContext as System.ComponentModel.INotifyPropertyChanged);
            // Posted at Loaded priority so layout has run and the host window can be found and
            // measured.
            Dispatcher.BeginInvoke(new Action(EnlargeFloatingPanel), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        Unloaded += (_, _) => ObserveViewModel(null);
    }

    private void EnlargeFloatingPanel()
    {
        var work = SystemParameters.WorkArea;
        // The minimum is 420 unless the work area is small. For example, a 400-pixel-tall work
        // area gives min(420, max(240, 320)) = 320. This runs on every call, even when the pane is
        // docked or already sized.
        MinWidth = Math.Min(420, Math.Max(240, work.Width - 80));
        MinHeight = Math.Min(420, Math.Max(240, work.Height - 80));
        if (_floatingSizeApplied) return;
        if (DataContext is not ZallaNorPaneViewModel { IsFloating: true }) return;
        // Only a separate host window is resized; the main application window is never touched.
        if (System.Windows.Window.GetWindow(this) is not { } window || ReferenceEquals(window, Application.Current.MainWindow)) return;

        // Grows the window to at least 540×780 but keeps it 40 pixels inside the work area. A
        // 300×300 window in a 1920×1040 work area becomes 540×780, while a 700-pixel-tall work
        // area caps the height at 660.
        window.Width = Math.Min(Math.Max(window.ActualWidth, 540), Math.Max(240, work.Width - 40));
        window.Height = Math.Min(Math.Max(window.ActualHeight, 780), Math.Max(240, work.Height - 40));
        // Repositions only when the top-left corner is already inside the work area, then keeps a
        // 12-pixel margin. Math.Max stops the upper bound falling below the lower one, which would
        // make Math.Clamp throw.
        if (work.Contains(new Point(window.Left, window.Top)))
        {
            window.Left = Math.Clamp(window.Left, work.Left + 12, Math.Max(work.Left + 12, work.Right - window.Width - 12));
            window.Top = Math.Clamp(window.Top, work.Top + 12, Math.Max(work.Top + 12, work.Bottom - window.Height - 12));
        }

        _floatingSizeApplied = true;
    }

    /// <summary>
    /// Detaches from the previous view model first, so the repeated calls from DataContextChanged
    /// and Loaded never subscribe twice; null only detaches.
    /// </summary>
    private void ObserveViewModel(System.ComponentModel.INotifyPropertyChanged? viewModel)
    {
        if (_observedViewModel != null)
            _observedViewModel.PropertyChanged -= ViewModelChanged;
        _observedViewModel = viewModel;
        if (_observedViewModel != null)
            _observedViewModel.PropertyChanged += ViewModelChanged;
    }

    private void ViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ZallaNorPaneViewModel.IsFloating) or nameof(ZallaNorPaneViewModel.DockState))
            Dispatcher.BeginInvoke(new Action(EnlargeFloatingPanel), System.Windows.Threading.DispatcherPriority.Loaded);

        // Scrolls only when ShowPreview changes to true, bringing the card's top 80 pixels into
        // view after layout has given it a width.
        if (e.PropertyName != nameof(ZallaNorPaneViewModel.ShowPreview) ||
            DataContext is not ZallaNorPaneViewModel { ShowPreview: true }) return;

        Dispatcher.BeginInvoke(new Action(() => LayerPreviewCard.BringIntoView(
            new Rect(0, 0, LayerPreviewCard.ActualWidth, 80))),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ClearSearch_Click(object _, RoutedEventArgs e)
    {
        // The clear button sits inside the text box's template, so its TemplatedParent is the box
        // to clear; clicks from anywhere else are ignored.
        if ((e.OriginalSource as FrameworkElement)?.TemplatedParent is not TextBox box) return;
        box.Clear();
        box.Focus();
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || DataContext is not ZallaNorPaneViewModel vm) return;
        // Any box other than the two search boxes gets null, which turns off Enter and Down but
        // leaves Escape working.
        var list = ReferenceEquals(box, ProjectSearchBox) ? ProjectList
                 : ReferenceEquals(box, FileSearchBox) ? FileList
                 : null;

        switch (e.Key)
        {
            // Escape clears the filter text.
            case Key.Escape when box.Text.Length > 0:
                box.Clear();
                e.Handled = true;
                break;
            // Enter selects the first matching item and moves focus to it.
            case Key.Enter when list is not null:
                if (ReferenceEquals(box, ProjectSearchBox)) vm.SelectFirstProject();
                else vm.SelectFirstFile();
                FocusSelected(list);
                e.Handled = true;
                break;
            case Key.Down when list is not null && list.Items.Count > 0:
                // With nothing selected, Down picks the first item before focusing it.
                if (list.SelectedIndex < 0) list.SelectedIndex = 0;
                FocusSelected(list);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// ContainerFromItem can return null until layout runs after ScrollIntoView, so focusing is
    /// posted at Loaded priority. If the container still doesn't exist, nothing is focused.
    /// </summary>
    private static void FocusSelected(ListBox list)
    {
        if (list.SelectedItem is null) return;
        list.ScrollIntoView(list.SelectedItem);
        list.Dispatcher.BeginInvoke(
            () => (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem)?.Focus(),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    #endregion

    #region scrolling

    // The wheel scrolls the panel as a whole rather than the list under the cursor, except
    // inside an embedded scroll region that still has room to move and isn't already at a
    // boundary in the wheel's direction.
    private void Panel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (InnerScroll(e.OriginalSource as DependencyObject) is not { } inner) return;

        var atTop = inner.VerticalOffset <= .5;
        var atBottom = inner.VerticalOffset >= inner.ScrollableHeight - .5;
        // Leaves the event to the inner viewer while it has content and isn't at the edge the
        // wheel pushes toward; a positive Delta means up. The half-pixel tolerance absorbs
        // fractional offsets.
        if (inner.ScrollableHeight > .5 && !(e.Delta > 0 && atTop) && !(e.Delta < 0 && atBottom)) return;

        // A 120-unit wheel notch moves the panel by 48.
        MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta * .4);
        e.Handled = true;
    }

    private ScrollViewer? InnerScroll(DependencyObject? node)
    {
        // Walks up from the event source, using the visual tree for visuals and the logical tree
        // otherwise, and stops at MainScroll. Viewers whose vertical bar is hidden are passed
        // over.
        while (node is not null && !ReferenceEquals(node, MainScroll))
        {
            if (node is ScrollViewer scroll && !ReferenceEquals(node, MainScroll) &&
                scroll.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden) return scroll;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return null;
    }

    #endregion

    #region auth

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ZallaNorPaneViewModel vm || vm.Busy) return;
        // The box is cleared before the await, so the password is gone whether or not login
        // succeeds.
        var password = AccountPassword.Password;
        AccountPassword.Clear();
        await vm.LoginAsync(password);
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ZallaNorPaneViewModel vm || vm.Busy) return;
        // Unlike login, the box is cleared only when RegisterAsync returns true, so a failed
        // attempt leaves it filled.
        if (await vm.RegisterAsync(AccountPassword.Password)) AccountPassword.Clear();
    }

    private void AccountPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ZallaNorPaneViewModel vm) return;
        e.Handled = true;
        // ShowRegister decides which action Enter triggers. Both handlers are async void, so this
        // returns without waiting for them.
        if (vm.ShowRegister) Register_Click(sender, e);
        else Login_Click(sender, e);
    }

    #endregion
}
