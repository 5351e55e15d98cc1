/*
 * The main window, built in code: the power button, the state, traffic, latency and expiry lines,
 * the server list, the field for a share link or subscription URL, and the diagnostics. Everything
 * is bound to MainViewModel; the window holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Tortetix.Windows.Controls;

namespace Tortetix.Windows.Views
{
    /// <summary>
    /// Clicking runs the model's ConnectCommand, and the button is enabled only while that
    /// command's CanExecute returns true. IsActive and IsBusy are PowerButton's own properties,
    /// bound by name to the model like every other path in this window.
    /// </summary>
    public sealed class MainWindow : Window
    {
        public MainWindow(MainViewModel model)
        {
            DataContext = model;
            Title = "TORTETIX";
            Width = 440;
            Height = 720;
            MinWidth = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new StackPanel { Margin = new Thickness(20) };
            var power = new PowerButton { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
            power.SetBinding(Button.CommandProperty, "ConnectCommand");
            power.SetBinding(PowerButton.IsActiveProperty, "IsActive");
            power.SetBinding(PowerButton.IsBusyProperty, "IsBusy");
            panel.Children.Add(power);
            // The lines stack under the button in this order. A line whose property is empty or
            // null still keeps its place and its 4-unit top margin.
            panel.Children.Add(Line("StateText", 20, FontWeights.SemiBold));
            panel.Children.Add(Line("Detail", 13, FontWeights.Normal));
            panel.Children.Add(Line("Traffic", 13, FontWeights.Normal));
            panel.Children.Add(Line("Latency", 13, FontWeights.Normal));
            panel.Children.Add(Line("ExpiryText", 13, FontWeights.Normal));
            // The error line is kept in a variable so its foreground can be set to crimson before
            // it is added. Its binding is the same as the other lines.
            var error = Line("Error", 13, FontWeights.Normal);
            error.Foreground = Brushes.Crimson;
            panel.Children.Add(error);
            panel.Children.Add(Line("Notice", 13, FontWeights.Normal));

            // Each server shows its country code before its name.
            var item = new FrameworkElementFactory(typeof(StackPanel));
            // The template is built with FrameworkElementFactory because the window has no markup.
            // Each item is a horizontal row: a bold code column 32 units wide, then the label. The
            // fixed width keeps labels aligned whether the code has two letters or is empty.
            item.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var code = new FrameworkElementFactory(typeof(TextBlock));
            code.SetBinding(TextBlock.TextProperty, new Binding("CountryCode"));
            code.SetValue(TextBlock.WidthProperty, 32.0);
            code.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            item.AppendChild(code);
            item.AppendChild(label);
            // A ComboBox uses ItemTemplate both for the drop-down and for the closed box's
            // selected item, so both show the code and the label.
            var servers = new ComboBox { Margin = new Thickness(0, 16, 0, 0), ItemTemplate = new DataTemplate { VisualTree = item } };
            servers.SetBinding(ItemsControl.ItemsSourceProperty, "Choices");
            // With TwoWay, picking a server writes SelectedChoice back to the model, and a change
            // in the model moves the selection. A SelectedChoice that is not among Choices shows
            // no selection.
            servers.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.TwoWay });
            panel.Children.Add(new TextBlock { Text = "Сервер", Margin = new Thickness(0, 16, 0, 0) });
            panel.Children.Add(servers);

            var link = new TextBox { Margin = new Thickness(0, 16, 0, 0) };
            // PropertyChanged writes LinkText on every keystroke rather than only when the box
            // loses focus, so the model always holds the text as typed.
            link.SetBinding(TextBox.TextProperty, new Binding("LinkText") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            panel.Children.Add(new TextBlock { Text = "Ссылка конфигурации или подписки", Margin = new Thickness(0, 16, 0, 0) });
            panel.Children.Add(link);
            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(Action("Добавить", "ImportCommand"));
            buttons.Children.Add(Action("Удалить все серверы", "RemoveCommand"));
            buttons.Children.Add(Action("Диагностика", "DiagnosticsCommand"));
            panel.Children.Add(buttons);
            var diagnostics = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontFamily = new FontFamily("Consolas") };
            // TextBox.Text binds TwoWay by default, so OneWay is set explicitly to keep this
            // read-only box from writing back to Diagnostics.
            diagnostics.SetBinding(TextBox.TextProperty, new Binding("Diagnostics") { Mode = BindingMode.OneWay });
            panel.Children.Add(diagnostics);

            // The vertical bar appears only when the stack grows taller than the window. The
            // window starts 720 high, and the diagnostics text can make the stack taller than
            // that.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        /// <summary>
        /// Text uses the default one-way binding to the named property of the inherited
        /// DataContext. All status lines share this layout and differ only in size and weight.
        /// </summary>
        private static TextBlock Line(string path, double size, FontWeight weight)
        {
            var text = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            text.SetBinding(TextBlock.TextProperty, path);
            return text;
        }

        private static Button Action(string text, string command)
        {
            // The right and bottom margins space the buttons inside the WrapPanel, which moves any
            // button that does not fit onto a new row.
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 4, 12, 4) };
            button.SetBinding(Button.CommandProperty, command);
            return button;
        }
    }
}
