/*
 * A small tool window that shows a text while a long step runs. Show opens it at once and
 * returns the handle; disposing the handle closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace App.Logging
{
    public static class BusyIndicator
    {
        public static IDisposable Show(string text)
        {
            var window = new Window
            {
                Content = new TextBlock { Text = text, Margin = new Thickness(24), FontSize = 14 },
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };
            window.Show();
            return new Zatvaranje(window);
        }

        private sealed class Zatvaranje(Window window) : IDisposable
        {
            public void Dispose() => window.Close();
        }
    }
}
