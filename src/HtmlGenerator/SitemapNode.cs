/*
 * Describes one entry of the JSON sitemap, possibly with nested subsites, and splits its target at
 * '#' into a page part and an anchor.
 */
namespace GitHubPagesGenerator
{
    public class SitemapNode
    {
        public string? Title { get; set; }

        public string? Source { get; set; }

        public string? Target { get; set; }

        public SitemapNode[]? Subsites { get; set; }

        public string TargetWithoutAnchor => Target != null && Target.Contains("#") ? Target.Split('#')[0] : Target;

        public string? Anchor => Target != null && Target.Contains("#") ? "#" + Target.Split('#')[1] : null;
    }
}
