/*
 * Checks how the filter and path-list parsers read their text. The key of a filter must be Name
 * with exactly that case, commas split only key=value pairs, and a backslash escapes only a
 * semicolon that follows it.
 */
using QopsModule;
using Xunit;

namespace QopsModule.Tests
{
    public class FilterTests
    {
        [Theory]
        [InlineData("Name=SALES*", "SALES*")]
        [InlineData("SALES*", "SALES*")]
        [InlineData("name=SALES*", "*")]
        [InlineData("Name=a\\,b", "a\\,b")]
        public void PrepareFilterReadsNameCaseSensitively(string text, string name)
        {
            var filter = QlikViewPrepareFilter.FromString(text);

            Assert.Equal(name, filter.Name);
            Assert.Equal(name == "*", filter.IsEmpty);
            Assert.Equal($"Name={name}", filter.ToString());
        }

        [Fact]
        public void SplitValuesSplitsOnlyAfterAnEqualsSign()
        {
            Assert.Equal(new[] { "Name=a", "Id=b" }, QlikViewPrepareFilter.SplitValues("Name=a,Id=b"));
            Assert.Equal(new[] { "a,b" }, QlikViewPrepareFilter.SplitValues("a,b"));
        }

        [Fact]
        public void SplitBySemicolonKeepsASingleBackslashAndSplitsAfterIt()
        {
            Assert.Equal(new[] { @"apps\sales", "shared", "a;b" }, QopsCmdlet.SplitBySemicolon(@"apps\sales;shared;a\;b"));
        }
    }
}
