/*
 * Hosts an embedded browser as a banner control that starts hidden on the system Info color. When
 * the control gets a parent and has no browser, it creates one docked to fill it, hooks
 * DocumentCompleted once and loads a page. On completion a page titled other than "fim", or one
 * under 10 pixels tall, sets needAd so a later getAd call can refresh. Otherwise it records the
 * wanted height, sets gotAd, asks the parent Tabs to redraw and listens once for Navigated, which
 * raises Navigate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Valnerel.Controls.Browser;
using System.Runtime.CompilerServices;
using WebBrowser = Valnerel.Controls.Browser.WebBrowser;
using WebBrowserDocumentCompletedEventHandler = Valnerel.Controls.Browser.WebBrowserDocumentCompletedEventHandler;
using WebBrowserDocumentCompletedEventArgs = Valnerel.Controls.Browser.WebBrowserDocumentCompletedEventArgs;
using WebBrowserNavigatedEventHandler = Valnerel.Controls.Browser.WebBrowserNavigatedEventHandler;
using WebBrowserNavigatedEventArgs = Valnerel.Controls.Browser.WebBrowserNavigatedEventArgs;
using WebBrowserNavigatingEventHandler = Valnerel.Controls.Browser.WebBrowserNavigatingEventHandler;
using WebBrowserNavigatingEventArgs = Valnerel.Controls.Browser.WebBrowserNavigatingEventArgs;

namespace Valnerel.Controls
{
    public class AdLabel:Control  
    {
        /// <summary>
        /// Upper bound in pixels for needHight, however tall the loaded page lays out.
        /// </summary>
        const int maxHeight = 120;
        private event EventHandler navigate;
        /// <summary>
        /// Accessors lock on the instance while combining or removing delegates, so subscribers
        /// added from several threads are not lost.
        /// </summary>
        public event EventHandler Navigate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { navigate = (EventHandler)Delegate.Combine(navigate, value); }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { navigate = (EventHandler)Delegate.Remove(navigate, value); }
        }

        /// <summary>
        /// Starts at 1 and changes only when a loaded page is taller than the control. For example,
        /// LayoutHeight 150 gives 120 and LayoutHeight 80 gives 80.
        /// </summary>
        public int needHight = 1;
        public bool needAd = false;
        public WebBrowser browser = null;
        /// <summary>
        /// Second name for the same browser field; setting either changes both.
        /// </summary>
        public WebBrowser wb { get { return browser; } set { browser = value; } }
        public bool gotAd = false;
        /// <summary>
        /// The owner's gender (registry value "m"), for the ad service; empty when unknown.
        /// </summary>
        public string gender = "";
        
        public AdLabel()
        {
            this.BackColor = SystemColors.Info;
            this.Visible = false;
        }

        public AdLabel(string gender) : this()
        {
            this.gender = gender;
        }

        /// <summary>
        /// Called on exit: lets the banner's browser go, as the form does with the web tab's.
        /// </summary>
        public void getdb()
        {
            RemoveBrowser();
        }

        public void RemoveBrowser()
        {
            // The null check and reset make repeat calls do nothing.
            if (browser != null)
            {
                // Taken out of the child list before Stop and Dispose, so the disposed control is
                // never laid out again.
                this.Controls.Remove(browser);
                browser.Stop();
                browser.Dispose();
                browser = null;
            }
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            try
            {
                // Requiring browser == null keeps re-parenting from making a second browser, and
                // losing the parent leaves the existing one alive.
                if (this.Parent != null && browser == null)
                {    
                    browser = new WebBrowser();
                    browser.holder = true;
                    browser.Dock = DockStyle.Fill;
                    this.Controls.Add(browser);
                    browser.EnableContextMenu = false;
                    browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted);
                    browser.Url = "http://ads.example";
                }
            }
            catch (Exception E)
            {
                E.ToString();
            }
        }

        private void wb_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Unhooked first so each load runs this handler once; getAd hooks it again before
                // refreshing. Removing with a new delegate works because delegates compare by
                // target and method.
                browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted);
                if (browser.DocumentTitle != "fim") { needAd = true; return; }
                needAd = false;
                int v = browser.LayoutHeight;
                // With Height 20: v 150 sets needHight 120, v 5 sets needAd and returns, and v 15
                // changes no height but still counts as an ad.
                if (v > this.Height)
                    needHight = v < maxHeight ? v : maxHeight;
                else if (v < 10) { needAd = true; return; }
                gotAd = true;
                ((Tabs)this.Parent).redraw();

                browser.Navigated += new WebBrowserNavigatedEventHandler(wb_Navigated);
            }
            catch { }
        }

        private void wb_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            try
            {
                // One-shot: only the first navigation after an ad is shown raises Navigate.
                browser.Navigated -= new WebBrowserNavigatedEventHandler(wb_Navigated);
                if (navigate != null)
                {
                    navigate(this,null);
                }
            }
            catch (Exception E) { E.Message.ToString(); }
        }

        private void wb_DocumentCompleted2(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted2);
            if (navigate != null)
            {
                navigate(this, null);
            }
        }

        private void wb_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            try
            {
                browser.Navigating -= new WebBrowserNavigatingEventHandler(wb_Navigating);
                if (navigate != null)
                {
                    navigate(this, null);
                }
            }
            catch (Exception E) { E.Message.ToString(); }
        }

        /// <summary>
        /// Acts only after a completion has set needAd. It rehooks wb_DocumentCompleted and
        /// refreshes, so the title and height checks run again on the reloaded page.
        /// </summary>
        public void getAd()
        {
            try
            {
                if (needAd && browser != null)
                {
                    browser.holder = true;
                    browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(wb_DocumentCompleted);
                    browser.Refresh();
                }
            }
            catch { }
        }

        private delegate void UpdateLabel();
    
    }
}
