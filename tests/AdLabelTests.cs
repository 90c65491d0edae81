using System.Windows.Forms;
using Valnerel.Controls;
using Xunit;

namespace Valnerel.Tests
{
    public class AdLabelTests
    {
        [Fact]
        public void BannerBuildsItsBrowserOnAParentFindsNoAdAndLetsItGoOnExit()
        {
            var parent = new Panel();
            var ad = new AdLabel("female");
            parent.Controls.Add(ad);
            Assert.Equal("http://ads.example", ad.wb.Url);
            // The stand-in's page has no "fim" title, so no ad: the banner stays hidden and asks again.
            Assert.True(ad.needAd);
            Assert.False(ad.gotAd);
            ad.getdb();
            Assert.Null(ad.wb);
        }
    }
}
