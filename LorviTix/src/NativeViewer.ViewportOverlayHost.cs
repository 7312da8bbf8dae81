using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorviTix;

public partial class NativeViewer
{
    // WPF cannot draw over the GL child window (airspace), so the viewport's layers and panels move
    // into one transparent window owned by the main window and kept over the surface. Layers are
    // grouped by name and lie below the panels; panel bounds are reported in surface coordinates.
    private sealed class ViewportOverlayHost
    {
        readonly GlSurfaceHost? _surface;
        readonly Window _owner;
        readonly Window _window;
        readonly Grid _root = new();
        readonly Dictionary<string, Grid> _layers = new();
        readonly List<FrameworkElement> _panels = new();
        bool _visible;

        public event Action? PanelsChanged;

        public ViewportOverlayHost(GlSurfaceHost? surface, Window owner)
        {
            _surface = surface;
            _owner = owner;
            // ShowActivated is false so showing the overlay never takes focus from the main
            // window. Owner keeps it above the owner and minimizes with it.
            _window = new Window
            {
                Owner = owner,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = ResizeMode.NoResize,
                Content = _root
            };
            owner.LocationChanged += (_, _) => Reposition();
            owner.SizeChanged += (_, _) => Reposition();
            // This reapplies the stored request, so minimizing hides the overlay and restoring
            // shows it again.
            owner.StateChanged += (_, _) => SetVisible(_visible);
            if (surface is not null)
            {
                surface.SizeChanged += (_, _) => Reposition();
                surface.LayoutUpdated += (_, _) => Reposition();
            }
        }

        public void AddLayer(string group, FrameworkElement element, bool clickThrough)
        {
            if (!_layers.TryGetValue(group, out var layer))
            {
                layer = new Grid();
                // Inserting at the group count keeps every layer grid before the panels, which are
                // appended, so layers draw below panels. Groups stack in order of first use.
                _root.Children.Insert(_layers.Count, layer);
                _layers[group] = layer;
            }
            // An element can have only one parent, so it is removed from its current one before
            // being re-added.
            Detach(element);
            if (clickThrough) element.IsHitTestVisible = false;
            layer.Children.Add(element);
        }

        public void AddPanel(FrameworkElement element, bool acceptsTyping)
        {
            Detach(element);
            _root.Children.Add(element);
            _panels.Add(element);
            element.IsVisibleChanged += (_, _) => PanelsChanged?.Invoke();
            element.SizeChanged += (_, _) => PanelsChanged?.Invoke();
            // A panel without text input hands the keyboard back to the main window after a click.
            if (!acceptsTyping)
                element.PreviewMouseUp += (_, _) => _owner.Dispatcher.BeginInvoke(() => _owner.Activate());
            PanelsChanged?.Invoke();
        }

        public void SetVisible(bool visible)
        {
            // The request is kept even when the overlay cannot show yet, so a later state change
            // can apply it.
            _visible = visible;
            if (visible && _owner.IsVisible && _owner.WindowState != WindowState.Minimized)
            {
                Reposition();
                if (!_window.IsVisible) _window.Show();
            }
            else if (_window.IsVisible)
                _window.Hide();
        }

        public void SetLayerSuppressed(string group, bool suppressed)
        {
            if (_layers.TryGetValue(group, out var layer))
            {
                var visibility = suppressed ? Visibility.Hidden : Visibility.Visible;
                // Hidden rather than Collapsed keeps the layer's layout space.
                if (layer.Visibility != visibility) layer.Visibility = visibility;
            }
        }

        public void SetPanelMargin(FrameworkElement element, Thickness margin)
        {
            if (element.Margin != margin) element.Margin = margin;
        }

        public IReadOnlyList<(FrameworkElement Element, Rect Bounds)>? GetVisiblePanelBounds()
            => _panels
                .Where(panel => panel.IsVisible && panel.ActualWidth > 0 && panel.ActualHeight > 0)
                .Select(panel => (panel, panel.TransformToAncestor(_root).TransformBounds(new Rect(panel.RenderSize))))
                .ToList();

        void Reposition()
        {
            FrameworkElement anchor = _surface is { IsVisible: true } ? _surface : _owner;
            // Until the anchor is connected to a presentation source, there is nothing to measure
            // and the window stays where it is.
            if (PresentationSource.FromVisual(anchor) is not { CompositionTarget: { } target }) return;
            // PointToScreen returns device pixels, while Left and Top are in device-independent
            // units. At 150% scaling, screen (300,150) becomes (200,100).
            var fromDevice = target.TransformFromDevice;
            var topLeft = fromDevice.Transform(anchor.PointToScreen(new Point(0, 0)));
            var bottomRight = fromDevice.Transform(anchor.PointToScreen(new Point(anchor.ActualWidth, anchor.ActualHeight)));
            // Setting only on change stops each resize from starting another layout pass that
            // raises LayoutUpdated and calls this again.
            if (_window.Left != topLeft.X) _window.Left = topLeft.X;
            if (_window.Top != topLeft.Y) _window.Top = topLeft.Y;
            var width = Math.Max(0, bottomRight.X - topLeft.X);
            var height = Math.Max(0, bottomRight.Y - topLeft.Y);
            if (_window.Width != width) _window.Width = width;
            if (_window.Height != height) _window.Height = height;
        }

        static void Detach(FrameworkElement element)
        {
            switch (element.Parent)
            {
                case Panel panel: panel.Children.Remove(element); break;
                case Decorator decorator: decorator.Child = null; break;
                case ContentControl content: content.Content = null; break;
            }
        }
    }

    // True when the viewport point (surface coordinates) lies on the visible element, wherever the
    // element is hosted.
    static bool IsPointOverElement(FrameworkElement element, Point viewportPoint, GlSurfaceHost? surface)
    {
        // PointToScreen and PointFromScreen throw without a presentation source.
        if (surface is null || !element.IsVisible
            || PresentationSource.FromVisual(surface) is null || PresentationSource.FromVisual(element) is null)
            return false;
        // The element may sit in the overlay window's visual tree, so the point goes through
        // screen coordinates.
        var local = element.PointFromScreen(surface.PointToScreen(viewportPoint));
        return new Rect(element.RenderSize).Contains(local);
    }
}
