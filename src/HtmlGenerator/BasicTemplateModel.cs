/*
 * Carries the data each Razor page render receives: the whole sitemap tree, the page's own target,
 * the subtitle and the full-width flag.
 */
using System.Collections.Generic;

namespace GitHubPagesGenerator
{
    public class BasicTemplateModel
    {
        private readonly List<SitemapNode> _sites;

        public BasicTemplateModel(List<SitemapNode> sites)
        {
            _sites = sites;
        }

        public List<SitemapNode> Sitemap => _sites;

        public string CurrentTarget { get; set; }

        public bool FullWidth { get; set; }

        public string Subtitle { get; set; }
    }
}
