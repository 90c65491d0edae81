/*
 * A window-handle contract and the delegate types for a browser control's navigating, navigated
 * and document-completed events.
 */
using System;

namespace Valnerel.Controls.Browser
{
    public interface IWin32Window
    {
        IntPtr Handle { get; }
    }

    public delegate void WebBrowserDocumentCompletedEventHandler(object sender, WebBrowserDocumentCompletedEventArgs e);

    public delegate void WebBrowserNavigatedEventHandler(object sender, WebBrowserNavigatedEventArgs e);

    public delegate void WebBrowserNavigatingEventHandler(object sender, WebBrowserNavigatingEventArgs e);
}
