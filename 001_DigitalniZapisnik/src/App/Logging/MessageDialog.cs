/*
 * One entry point for the program's message boxes. The box is shown on the UI dispatcher, over the
 * active window when there is one, so callers on any thread get the user's answer back.
 */
using System.Windows;

namespace App.Logging
{
    public static class MessageDialog
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            var image = button == MessageBoxButton.OK ? MessageBoxImage.Information : MessageBoxImage.Question;

            return Application.Current.Dispatcher.Invoke(() =>
            {
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                return owner != null
                    ? MessageBox.Show(owner, text, caption, button, image)
                    : MessageBox.Show(text, caption, button, image);
            });
        }
    }
}
