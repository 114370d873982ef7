// Stand-in for Microsoft.Toolkit.Uwp.Notifications (Windows toast notifications). There is no
// Windows notification centre here: Show() prints the toast as one line to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastContentBuilder
    {
        private readonly List<string> _partes = new List<string>();

        public ToastContentBuilder AddText(string text)
        {
            _partes.Add(text);
            return this;
        }

        public ToastContentBuilder AddInlineImage(Uri uri)
        {
            _partes.Add("imagen: " + uri.LocalPath);
            return this;
        }

        public void Show()
        {
            Console.WriteLine("[Toast] " + string.Join(" | ", _partes));
        }
    }

    public static class ToastNotificationManagerCompat
    {
        /// <summary>
        /// Raised on Windows when the user clicks a toast; nothing raises it here.
        /// </summary>
#pragma warning disable CS0067
        public static event Action<string>? OnActivated;
#pragma warning restore CS0067
    }
}
