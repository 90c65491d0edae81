/*
 * Plain data holders for users: a shared base with id, name, picture, status and update time, a
 * friend subclass with chat state and list membership, and an owner subclass with inbox and
 * notification counts. A status record and a friend list entry complete the set.
 */
using System;
using System.Drawing;

namespace Valnerel.Types
{
    public class StatusItem
    {
        public string StatusText;
        public DateTime StatusTime;
        public string feedback_params;
        /// <summary>
        /// Starts as empty rather than null.
        /// </summary>
        public string commentsCount = "";
    }

    public class BaseUserInformation
    {
        public long UserID;
        public string Name;
        public Image Picture;
        public string PictureURL;
        public StatusItem Status;
        public DateTime LastUpdated;

        public BaseUserInformation(long userId, string name, Image picture, string pictureUrl, StatusItem status, DateTime lastUpdated)
        {
            UserID = userId;
            Name = name;
            Picture = picture;
            PictureURL = pictureUrl;
            Status = status;
            LastUpdated = lastUpdated;
        }
    }

    public class FriendInformation : BaseUserInformation
    {
        public ChatStatus ChatStatus;
        // Friends that belong to no list fall under "Other Friends" (list -1).
        public long FriendListId = -1;
        public bool isMobile;
        public int msgCount;
        public bool typing;

        public FriendInformation(long userId, string name, Image picture, string pictureUrl, StatusItem status, DateTime lastUpdated, ChatStatus chatStatus)
            : base(userId, name, picture, pictureUrl, status, lastUpdated)
        {
            ChatStatus = chatStatus;
        }

        public string StatusText
        {
            // Returns "" when there is no status or no text, so callers never get null.
            get { return (Status == null || Status.StatusText == null) ? "" : Status.StatusText; }
        }
    }

    public class OwnerInformation : BaseUserInformation
    {
        public int Inbox;
        public int Notifications;

        public OwnerInformation(long userId, string name, Image picture, string pictureUrl, StatusItem status, DateTime lastUpdated)
            : base(userId, name, picture, pictureUrl, status, lastUpdated)
        {
        }
    }

    public class FriendList
    {
        /// <summary>
        /// The id is fixed at construction; name, on and fetching can change afterwards.
        /// </summary>
        public readonly long listId;
        public string name;
        public bool on;
        public bool fetching;

        public FriendList(long listId, string name, bool on)
        {
            this.listId = listId;
            this.name = name;
            this.on = on;
        }
    }
}
