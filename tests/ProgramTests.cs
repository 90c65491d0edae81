using Valnerel.Types;
using Xunit;

namespace Valnerel.Tests
{
    public class TypesTests
    {
        [Fact]
        public void FriendWithoutStatusShowsEmptyStatusTextAndBelongsToOtherFriends()
        {
            var f = new FriendInformation(1002, "Alice Smith", null, null, null, System.DateTime.Now, ChatStatus.Online);
            Assert.Equal("", f.StatusText);
            Assert.Equal(-1, f.FriendListId);
        }
    }
}
