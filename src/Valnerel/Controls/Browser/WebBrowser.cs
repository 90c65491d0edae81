// Stand-in for the page renderer: the web tab's and the ad banner's browser. Its own state (Url,
// history for GoBack, zoom level, the events it raises) is real; the page itself is the platform's
// renderer, which Mono's WinForms WebBrowser lacks (it creates fine but has no engine and draws
// nothing). So no URL is ever handed to the engine and no page is fetched: a navigation records the
// URL and raises Navigating, Navigated and DocumentCompleted at once, for an empty page (no title,
// no height).
using System;
using System.Collections.Generic;

namespace Valnerel.Controls.Browser
{
    public class WebBrowserDocumentCompletedEventArgs : EventArgs { }
    public class WebBrowserNavigatedEventArgs : EventArgs { }
    public class WebBrowserNavigatingEventArgs : EventArgs { }

    /// <summary>
    /// The touch-scrolling browser with a string Url, a history, and zoom levels 0..4 (2 = normal).
    /// </summary>
    public class WebBrowser : TouchWebBrowser
    {
        public bool holder;
        public int zoomLevel = 2;
        private List<string> history = new List<string>();

        public new event WebBrowserDocumentCompletedEventHandler DocumentCompleted;
        public new event WebBrowserNavigatedEventHandler Navigated;
        public new event WebBrowserNavigatingEventHandler Navigating;

        public bool EnableContextMenu
        {
            set { this.IsWebBrowserContextMenuEnabled = value; }
        }

        /// <summary>
        /// The page shown; null before the first navigation. Setting it navigates.
        /// </summary>
        public new string Url
        {
            get { return history.Count > 0 ? history[history.Count - 1] : null; }
            set { Navigate(value); }
        }

        public new string DocumentTitle { get { return ""; } }

        public int LayoutHeight { get { return 0; } }

        public new void Navigate(string url)
        {
            history.Add(url);
            load();
        }

        /// <summary>
        /// Goes to the previous page; nothing happens on the first one.
        /// </summary>
        public new void GoBack()
        {
            if (history.Count < 2) return;
            history.RemoveAt(history.Count - 1);
            load();
        }

        /// <summary>
        /// Reloads the page shown (Control.Refresh only repaints).
        /// </summary>
        public new void Refresh()
        {
            if (history.Count > 0) load();
        }

        // A load finishes inside Navigate, so there is never one to stop.
        public new void Stop() { }

        public void Zoom(int level)
        {
            zoomLevel = level;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            InitProcHandle();
        }

        private void load()
        {
            if (Navigating != null) Navigating(this, new WebBrowserNavigatingEventArgs());
            if (Navigated != null) Navigated(this, new WebBrowserNavigatedEventArgs());
            if (DocumentCompleted != null) DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs());
        }
    }
}
