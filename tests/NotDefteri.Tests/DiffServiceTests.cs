/*
 * Checks the line-diff markers for one removed and one added line; the final empty element comes
 * from AppendLine's trailing newline.
 */
using NotDefteri.Services;
using Xunit;

namespace NotDefteri.Tests
{
    public class DiffServiceTests
    {
        [Fact]
        public void BuildLineDiff_MarksAddedAndRemovedLines()
        {
            var diff = new DiffService().BuildLineDiff("a\nb\nc", "a\nc\nd");

            Assert.Equal(new[] { "  a", "- b", "  c", "+ d", "" }, diff.Replace("\r\n", "\n").Split('\n'));
        }
    }
}
