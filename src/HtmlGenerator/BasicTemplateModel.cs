using GitHubPagesGenerator;

namespace GitHubPagesGenerator
{
    public class BasicTemplateModel
    {
        private readonly System.Collections.Generic.List<SitemapNode> _sites;

        public BasicTemplateModel(System.Collections.Generic.List<SitemapNode> sites)
        {
            _sites = sites;
        }

        public System.Collections.Generic.List<SitemapNode> Sitemap => _sites;

        public string CurrentTarget { get; set; }

        public bool FullWidth { get; set; }

        public string Subtitle { get; set; }
    }
}
