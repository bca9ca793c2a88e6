using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ZenreTec.Plugin.Api.Window;

namespace ZenreTec.Plugin.MessageBox
{
    /// <summary>
    /// Полупрозрачное окно подтверждения брони; <see cref="ResultTables"/> — столы, выбранные кассиром
    /// </summary>
    public class WindowDialogResAcrylic : Window
    {
        public WindowDialogResAcrylic()
        {
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20));
        }

        public List<WindowTableDto> ResultTables { get; set; }
    }
}
