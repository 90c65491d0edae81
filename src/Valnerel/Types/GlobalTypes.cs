/*
 * Chat presence states and the user fields that can be named one at a time.
 */
using System.Windows.Forms;

namespace Valnerel.Types
{
    public enum ChatStatus
    {
        Online,
        Away,
        Unknown,
        Offline
    }

    public enum UserField
    {
        UserId,
        Name,
        PictureURL,
        Picture,
        ChatStatus
    }
}
