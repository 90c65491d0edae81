/*
 * Checks that the plugin writes its state to a key under HKEY_CURRENT_USER: one "Name: status"
 * value per friend as page0, page1 and so on, plus a pages count, the online count and the owner's
 * name. The key is deleted before and after the test, so each run starts with no key.
 */
using System;
using Microsoft.Win32;
using Valnerel.Types;
using Xunit;

namespace Valnerel.Tests
{
    public class PluginTests
    {
        const string key = "Software\\valnerel.mobi\\fim\\plugin";

        static FriendInformation friend(long id, string name, string status)
        {
            var s = new StatusItem { StatusText = status, StatusTime = DateTime.Now };
            return new FriendInformation(id, name, null, null, s, DateTime.Now, ChatStatus.Online);
        }

        [Fact]
        public void SignInLeavesAPagePerStatusAndTheOnlineCountAndARefreshDropsStalePages()
        {
            // With false as the second argument, DeleteSubKeyTree does not throw when the key is
            // absent.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            try
            {
                // As the form's updateFriend: Clear, addFriend for each friend with a status, updatePages, setOnline.
                var p = new plugin();
                p.statusList.Clear();
                p.addFriend(friend(1, "Alice Smith", "at the beach"));
                p.addFriend(friend(2, "Bob Jones", "working"));
                p.addFriend(friend(3, "Carol White", "away"));
                p.updatePages();
                p.setOnline(new OwnerInformation(9, "Owner Name", null, null, null, DateTime.Now), 5);

                var reg = Registry.CurrentUser.OpenSubKey(key);
                // The values read back as boxed ints, which is why they compare equal to plain
                // integer literals.
                Assert.Equal(3, reg.GetValue("pages"));
                Assert.Equal("Alice Smith: at the beach", reg.GetValue("page0"));
                // Pages are numbered from 0 in the order the friends were added.
                Assert.Equal("Carol White: away", reg.GetValue("page2"));
                Assert.Equal(5, reg.GetValue("online"));
                Assert.Equal("Owner Name", reg.GetValue("owner"));

                // Second refresh with one friend: the page count drops to 1, page1 is removed, and
                // online keeps 5 because setOnline is not called again.
                p.statusList.Clear();
                p.addFriend(friend(2, "Bob Jones", "home"));
                p.updatePages();
                reg = Registry.CurrentUser.OpenSubKey(key);
                Assert.Equal(1, reg.GetValue("pages"));
                Assert.Equal("Bob Jones: home", reg.GetValue("page0"));
                Assert.Null(reg.GetValue("page1"));
                Assert.Equal(5, reg.GetValue("online"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }
    }
}
