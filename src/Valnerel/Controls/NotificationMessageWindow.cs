/*
 * Receives window messages for shell notifications and routes each one, by id, to a
 * NotificationWithSoftKeys in the shared dictionary. WM_COMMAND messages become left or right soft
 * key clicks. WM_NOTIFY headers become balloon show or dismiss, link selection and spinner events.
 * Each message is then also passed to the base handler.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;

namespace Valnerel.Controls
{
    class NotificationMessageWindow : MessageWindow
    {
        /// <summary>
        /// The caller's dictionary from notification id to notification; entries added later are
        /// seen here.
        /// </summary>
        private Dictionary<int, NotificationWithSoftKeys> m_notifications;
        const int WM_NOTIFY = 0x004E;

        public NotificationMessageWindow(Dictionary<int, NotificationWithSoftKeys> notifications)
        {
            this.m_notifications = notifications;
        }

        protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message m)
        {
            switch (m.Msg)
            {

                case 0x0111: // WM_COMMAND 
                    {
                        // The low word packs the notification id in its high byte and the button
                        // in its low byte. For example, 0x0301 gives id 3 and button 1, the right
                        // soft key.
                        var lowWord = unchecked((uint)m.WParam.ToInt32() & 0xFFFF);
                        int msgIndex = (int)lowWord >> 8;
                        var buttonIndex = (byte)(lowWord & 0xFF);
                        // An id not in the dictionary throws KeyNotFoundException.
                        var notification = this.m_notifications[msgIndex];
                        if (buttonIndex == 0)
                            notification.OnLeftSoftKeyClick(EventArgs.Empty);
                        else
                            notification.OnRightSoftKeyClick(EventArgs.Empty);
                    }
                    break;

                case WM_NOTIFY:
                    // Copies the notification header that LParam points to; idFrom selects the
                    // target notification.
                    var nmshn = (NotificationHeader)Marshal.PtrToStructure(m.LParam, typeof(NotificationHeader));
                    var shellNot = this.m_notifications[nmshn.idFrom];
                    switch (nmshn.code)
                    {
                        case ShellNotifyCode.SHOW:
                            shellNot.OnBalloonChanged(new BalloonChangedEventArgs(true));
                            break;
                        case ShellNotifyCode.DISMISS:
                            shellNot.OnBalloonChanged(new BalloonChangedEventArgs(false));
                            break;
                        case ShellNotifyCode.LINKSEL:
                            {
                                // For a link selection, union1 points to a Unicode string that is
                                // passed on as the response.
                                string link = Marshal.PtrToStringUni(nmshn.union1);
                                shellNot.OnResponseSubmitted(new ResponseSubmittedEventArgs(link));
                            }
                            break;
                        case ShellNotifyCode.NAVNEXT:
                            {
                                shellNot.OnSpinnerClick(new SpinnerClickEventArgs(true));
                            }
                            break;
                        case ShellNotifyCode.NAVPREV:
                            {
                                
                                shellNot.OnSpinnerClick(new SpinnerClickEventArgs(false));
                            }
                            break;
                           
                    }
                    break;
            }

            // Runs after every message, handled or not.
            base.WndProc(ref m);
        }




    }
}
