/*
 * Shows one modal, full-screen, topmost confirmation window per reserve on its own STA thread and
 * blocks the caller until it closes. The manager registers each dialog under its reserve ID, so a
 * second request for an ID that is already open gets null without a window. Close looks the dialog
 * up by ID and runs the close on the window's dispatcher thread. The window's ResultTables are
 * returned only when the dialog result is true.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZenreTec.Plugin.Api.Window;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.MessageBox
{
    public class WindowReserveConfirmationDialog
    {
        private Thread _thread;
        private readonly WindowData _data;
        private MessageBoxView _messageBox;

        public WindowReserveConfirmationDialog(WindowData data)
        {
            _data = data;
        }

        public List<WindowTableDto> ShowDialog()
        {
            // The lambda captures this local, which is written on the dialog thread and read here
            // after Join, so it stays null unless the window is confirmed.
            List<WindowTableDto> result = null;
            LogUtils.LogDebug($"Starting confirmation window for reserve ID: {_data.ReserveInfoDto.Id}");
            _thread = new Thread(() =>
            {
                // WPF needs an Application instance. It is created only if none exists, and
                // OnExplicitShutdown keeps it alive after this window closes.
                if (System.Windows.Application.Current == null)
                {
                    new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                }

                // CurrentDispatcher creates a dispatcher for this new thread, and Invoke from that
                // same thread runs the body synchronously.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                   var window = new WindowDialogResAcrylic
                    {
                        WindowStyle = WindowStyle.None,
                        ResizeMode = ResizeMode.NoResize,
                    };

                    _messageBox = new MessageBoxView(_data, window);
                    window.Topmost = true;
                    window.ShowInTaskbar = false;
                    window.SourceInitialized += (snd, arg) => window.WindowState = WindowState.Maximized;
                    window.Content = _messageBox;

                    // ShowDialog runs a nested message loop until the window closes.
                    if (window.ShowDialog() == true)
                    {
                        result = window.ResultTables;
                    }
                });
            });

            // WPF windows need an STA thread. Join makes this method block until the window has
            // closed and the thread has ended.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            _thread.Join();
            return result;
        }

        public void Close()
        {
            LogUtils.LogDebug($"Canceling confirmation window for reserve ID: {_data.ReserveInfoDto.Id}");
            // _messageBox is null until the dialog thread has built it, so an early Close does
            // nothing. Invoke waits until the close has run on the UI thread.
            _messageBox?.Dispatcher.Invoke(() => { _messageBox.Close(); });
        }
    }

    public static class WindowReserveConfirmationManager
    {
        private static readonly ConcurrentDictionary<long, WindowReserveConfirmationDialog> OpenWindowDictionary = new ConcurrentDictionary<long, WindowReserveConfirmationDialog>();

        public static List<WindowTableDto> ShowDialog(WindowData data)
        {
            var dialog = new WindowReserveConfirmationDialog(data);
            // The finally removes the entry only while it still maps to this dialog, so a failed
            // TryAdd does not evict the dialog already open for that ID.
            try
            {
                // TryAdd fails when the ID is already registered, and the method then returns
                // null.
                if (OpenWindowDictionary.TryAdd(data.ReserveInfoDto.Id, dialog))
                {
                    return dialog.ShowDialog();
                }
            }
            finally
            {
                ((ICollection<KeyValuePair<long, WindowReserveConfirmationDialog>>)OpenWindowDictionary)
                    .Remove(new KeyValuePair<long, WindowReserveConfirmationDialog>(data.ReserveInfoDto.Id, dialog));
            }

            return null;
        }

        public static void Close(long id)
        {
            try
            {
                if (OpenWindowDictionary.TryGetValue(id, out var dialog))
                {
                    dialog.Close();
                }
            }
            finally
            {
                // The entry is removed even if the dialog was not found or its Close threw.
                OpenWindowDictionary.TryRemove(id, out _);
            }
        }
    }
}
