/*
 * Event argument types for chat and group messages, friend and owner updates and friend chat info.
 * All fields except one are readonly and set only in the constructors.
 */
using System;

namespace Valnerel.Types
{
    public class ChatMessageEventArgs : EventArgs
    {
        public readonly FriendInformation Friend;
        public readonly string Text;
        public readonly DateTime Time;
        /// <summary>
        /// The sender's uid is passed separately from Friend.
        /// </summary>
        public readonly long fromUid;

        public ChatMessageEventArgs(FriendInformation friend, string text, DateTime time, long fromUid)
        {
            Friend = friend;
            Text = text;
            Time = time;
            this.fromUid = fromUid;
        }
    }

    /// <summary>
    /// Adds the sender's name and the toUid to a chat message; the shared fields are set by the
    /// base constructor.
    /// </summary>
    public class GroupMessageEventArgs : ChatMessageEventArgs
    {
        public readonly string fromName;
        public readonly long toUid;

        public GroupMessageEventArgs(FriendInformation friend, string text, DateTime time, long fromUid, string fromName, long toUid)
            : base(friend, text, time, fromUid)
        {
            this.fromName = fromName;
            this.toUid = toUid;
        }
    }

    public class FriendUpdatedEventArgs : EventArgs
    {
        public readonly FriendInformation Friend;
        /// <summary>
        /// Nullable, so an update may name no single field.
        /// </summary>
        public readonly UserField? Field;

        public FriendUpdatedEventArgs(FriendInformation friend, UserField? field)
        {
            Friend = friend;
            Field = field;
        }
    }

    public class OwnerEventArgs : EventArgs
    {
        public readonly OwnerInformation Owner;
        public readonly bool Local;

        public OwnerEventArgs(OwnerInformation owner, bool local)
        {
            Owner = owner;
            Local = local;
        }
    }

    public class FriendChatInfoEventArgs : EventArgs
    {
        public readonly FriendInformation Friend;
        /// <summary>
        /// The only writable field; the constructor does not set it, so it stays null until
        /// something assigns it.
        /// </summary>
        public string chatInfo;

        public FriendChatInfoEventArgs(FriendInformation friend)
        {
            Friend = friend;
        }
    }
}
