/*
 * A check box that carries an Id Guid and an attached string property HallName, stored as a
 * dependency property with a null default and read or written through the static accessors.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZenreTec.Plugin.MessageBox
{
    public class ButtonTable : CheckBox
    {
        public Guid Id { get; set; }

        public static readonly DependencyProperty HallNameProperty = DependencyProperty.RegisterAttached("HallName", typeof(string), typeof(ButtonTable), new PropertyMetadata(null));

        public static string GetHallName(ButtonTable elem)
        {
            return (string)elem.GetValue(HallNameProperty);
        }
        public static void SetHallName(ButtonTable elem, string value)
        {
            elem.SetValue(HallNameProperty, value);
        }
    }
}
