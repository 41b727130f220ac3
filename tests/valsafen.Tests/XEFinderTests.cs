/*
 * Checks XEFinder's search parsing and text matching. The Finder helper sets the four options,
 * then calls Init before anything is read from the finder.
 */
using valsafen.xml.editor;
using Xunit;

namespace valsafen.Tests
{
    public class XEFinderTests
    {
        private static XEFinder Finder(string search, bool nameValue, bool matchCase, bool wholeWord)
        {
            XEFinder finder = new XEFinder { Search = search, IsAttributeNameValueSearch = nameValue, IsMatchCase = matchCase, IsMatchWholeWord = wholeWord };
            finder.Init();
            return finder;
        }

        [Fact]
        public void NameValueSearchIsSplitAtTheOnlyEqualSign()
        {
            // Spaces around the name and value are stripped, and so are the quotes around the
            // value.
            XEFinder finder = Finder(" id = \"a1\" ", true, false, false);
            Assert.Equal("id", finder.AttributeName);
            Assert.Equal("a1", finder.AttributeValue);
            // With two equal signs the search is not split, so no attribute name is set.
            Assert.Null(Finder("a=b=c", true, false, false).AttributeName);
        }

        [Fact]
        public void MatchCaseAndWholeWord()
        {
            Assert.True(Finder("", false, false, false).Match("ServerName", "server"));
            Assert.False(Finder("", false, true, false).Match("ServerName", "server"));
            // Whole-word matching rejects "server" inside "ServerName", yet with case ignored it
            // accepts "SERVER".
            Assert.False(Finder("", false, false, true).Match("ServerName", "server"));
            Assert.True(Finder("", false, false, true).Match("SERVER", "server"));
        }
    }
}
