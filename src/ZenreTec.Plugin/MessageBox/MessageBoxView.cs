using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenreTec.Plugin.Api.Window;

namespace ZenreTec.Plugin.MessageBox
{
    /// <summary>
    /// Содержимое окна подтверждения брони: данные брони, столы на выбор, кнопки «Принять» и «Отклонить»
    /// </summary>
    public class MessageBoxView : UserControl
    {
        private readonly WindowDialogResAcrylic _window;

        public MessageBoxView(WindowData data, WindowDialogResAcrylic window)
        {
            _window = window;
            var info = data.ReserveInfoDto;
            var selected = data.SelectedTables.Select(t => t.Id).ToList();

            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                MinWidth = 480
            };
            panel.Children.Add(Text("Новая бронь ZenreTec", 24));
            panel.Children.Add(Text($"{info.FirstName} {info.LastName}, {info.Phone}", 18));
            panel.Children.Add(Text($"{info.Date:dd.MM.yyyy HH:mm}, {info.Duration} мин., гостей: {info.Persons}", 18));
            if (!string.IsNullOrWhiteSpace(info.Comment))
            {
                panel.Children.Add(Text(info.Comment, 16));
            }

            var tables = new WrapPanel { Margin = new Thickness(8) };
            foreach (var table in data.Tables)
            {
                var button = new ButtonTable
                {
                    Id = table.Id,
                    Content = $"{table.Hall} №{table.Number}",
                    IsChecked = selected.Contains(table.Id),
                    Margin = new Thickness(4)
                };
                ButtonTable.SetHallName(button, table.Hall);
                tables.Children.Add(button);
            }
            panel.Children.Add(tables);

            var accept = new Button { Content = "Принять", Margin = new Thickness(8), Padding = new Thickness(16, 8, 16, 8) };
            accept.Click += (sender, args) =>
            {
                var picked = tables.Children.OfType<ButtonTable>().Where(b => b.IsChecked == true).Select(b => b.Id).ToList();
                _window.ResultTables = data.Tables.Where(t => picked.Contains(t.Id)).ToList();
                _window.DialogResult = true;
            };
            var decline = new Button { Content = "Отклонить", Margin = new Thickness(8), Padding = new Thickness(16, 8, 16, 8) };
            decline.Click += (sender, args) => _window.DialogResult = false;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(accept);
            buttons.Children.Add(decline);
            panel.Children.Add(buttons);

            Content = panel;
        }

        public void Close()
        {
            _window.Close();
        }

        private static TextBlock Text(string text, double size)
        {
            return new TextBlock { Text = text, FontSize = size, Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
        }
    }
}
