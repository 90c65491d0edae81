/*
 * Immutable pair of a soft key type and its title; the one-argument constructor uses a single
 * space as the title.
 */
using System;

namespace Valnerel.Controls
{
    public class NotificationSoftKey
    {
        private string  title;

        public string Title
        {
            get { return title; }
        }
        private SoftKeyType type;

        public SoftKeyType Type
        {
            get { return type; }
        }

        public NotificationSoftKey(SoftKeyType type)
            : this(type, " ")
        {
        }

        // 存在后按钮没有出现，所有采用了空格字符。
        public NotificationSoftKey(SoftKeyType type, string title)
        {
            this.title = title;
            this.type = type;
        }
    }
}
