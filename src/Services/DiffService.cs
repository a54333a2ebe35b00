using System.Text;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace NotDefteri.Services
{
    public class DiffService
    {
        /// <summary>
        /// A line diff from the old text to the new one: "+ " marks an added line, "- " a removed
        /// one and two spaces an unchanged one.
        /// </summary>
        public string BuildLineDiff(string oldText, string newText)
        {
            var diff = InlineDiffBuilder.Diff(oldText ?? string.Empty, newText ?? string.Empty);
            var builder = new StringBuilder();
            foreach (var line in diff.Lines)
            {
                var prefix = line.Type == ChangeType.Inserted ? "+ " : line.Type == ChangeType.Deleted ? "- " : "  ";
                builder.AppendLine(prefix + line.Text);
            }

            return builder.ToString();
        }
    }
}
