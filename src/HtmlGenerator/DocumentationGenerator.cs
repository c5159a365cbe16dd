/*
 * Turns Markdown pages listed in a JSON sitemap into HTML files through a Razor layout. Render
 * first reads the sitemap in GetSites, which also gathers the text of extra Markdown sources that
 * share one output page. Only after that are pages rendered in parallel, and each render reads
 * that gathered text. Each page's Markdown becomes HTML, is split into sections at headings, gets
 * column markup and a layout directive, and is compiled and run by RazorEngine with a
 * BasicTemplateModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CsQuery;
using Markdig;
using RazorEngine;
using RazorEngine.Templating;

namespace GitHubPagesGenerator
{
    internal class DocumentationGenerator
    {
        private const string ExtensionHtml = "html";

        /// <summary>
        /// Maps the full path of a page's first source file to the text of the other sources
        /// sharing its output page. The map is written only in GetSites and is only read during the
        /// parallel rendering.
        /// </summary>
        private readonly Dictionary<string, string> _joinedSources = new Dictionary<string, string>();

        public void Render(string inputDirectory, string sitemapJsonPath, string outputDirectory,
            string subtitle, bool fullWidth)
        {
            Console.WriteLine();
            Console.WriteLine("  Start rendering sites defined in {0}:", sitemapJsonPath);
            Console.WriteLine();

            var sites = GetSites(inputDirectory, sitemapJsonPath);

            // Each output page renders once: nodes are deduplicated by target without anchor,
            // keeping the first in depth-first order, and nodes with no target are dropped.
            Parallel.ForEach(Flatten(sites).DistinctBy(s => s.TargetWithoutAnchor).Where(x => x.Target != null),
                f => { RenderHtml(f, sites, inputDirectory, outputDirectory, subtitle, fullWidth); });

            Console.WriteLine();
        }

        private List<SitemapNode> GetSites(string inputDirectory, string sitemapJsonPath)
        {
            var inputFileFullPath = Path.GetFullPath(sitemapJsonPath);
            using var sr = new StreamReader(inputFileFullPath);
            var content = sr.ReadToEnd();
            var sites = new JavaScriptSerializer().Deserialize<SitemapNode[]>(content).ToList();

            // Sources sharing a page are found by grouping on the target without anchor. For
            // example, a.md with target guide.html#x and b.md with guide.html#y form one group, so
            // b.md's text is appended after a.md's when guide.html is rendered.
            var sitesGroupedByTarget = Flatten(sites)
                .DistinctBy(x => x.Source)
                .GroupBy(x => x.TargetWithoutAnchor);

            foreach (var siteGroup in sitesGroupedByTarget)
            {
                var sourcesToJoin = siteGroup.Skip(1).Select(x => x.Source).ToList();

                var firstSite = siteGroup.FirstOrDefault();
                if (firstSite?.Source == null)
                    continue;

                var firstSourcePath =
                    Path.GetFullPath(Path.Combine(inputDirectory, firstSite.Source));

                foreach (var joinSource in sourcesToJoin)
                {
                    var joinSourcePath = Path.Combine(inputDirectory, joinSource);

                    // joined is null for the first appended source, so every stored value starts
                    // with two newlines before each source's text.
                    _joinedSources.TryGetValue(firstSourcePath, out var joined);
                    _joinedSources[firstSourcePath] =
                        joined + Environment.NewLine + Environment.NewLine + File.ReadAllText(joinSourcePath);
                }

            }

            return sites;
        }

        private void RenderHtml(SitemapNode site, List<SitemapNode> sites, string inputDirectory,
            string outputDirectory, string subtitle, bool singleColumn)
        {
            if (site.Source == null)
            {
                return;
            }

            var siteSource = site.Source;
            var inputFileFullPath = Path.GetFullPath(Path.Combine(inputDirectory, siteSource));

            // Only existing files ending in .md are rendered; anything else is logged and skipped.
            if (!inputFileFullPath.EndsWith(".md")
                || !File.Exists(inputFileFullPath))
            {
                Console.WriteLine("  Skip rendering of site '" + site.Title + "' (" + inputFileFullPath + ")");
                return;
            }

            // CurrentTarget is the target of the first node in the flattened tree with this
            // source, anchor included.
            var model = new BasicTemplateModel(sites)
            {
                CurrentTarget = Flatten(sites).First(x => x.Source == siteSource).Target,
                Subtitle = subtitle,
                FullWidth = singleColumn,
            };

            var pathForHtml =
                Path.GetFullPath(Path.Combine(outputDirectory, Path.ChangeExtension(site.Target, ExtensionHtml)));

            using var sr = new StreamReader(inputFileFullPath);
            using var sw = new StreamWriter(pathForHtml);

            Console.WriteLine("  Render site '" + site.Title + "' (" + siteSource + ") to: " + pathForHtml);
            
            _joinedSources.TryGetValue(inputFileFullPath, out var joinedSources);
            // The layout directive wraps the page in the template that
            // Program.InitializeRazorEngine compiles under the name BasicTemplate.cshtml, so that
            // step must run first.
            var template = "@{ Layout = \"BasicTemplate.cshtml\"; }\r\n" +
                           PrepareMarkdownForRendering(sr.ReadToEnd() + joinedSources, singleColumn);

            // The output path is the template's key, which is how Run finds the template compiled
            // here.
            Razor.Compile<BasicTemplateModel>(template, pathForHtml);

            var result = Razor.Run(pathForHtml, model);

            sw.WriteLine(result);
        }

        private static string PrepareMarkdownForRendering(string templateContent, bool singleColumn)
        {
            templateContent = Markdown.ToHtml(templateContent).Trim();
            templateContent = WrapContentBlocksIntoSections(templateContent, singleColumn);

            var columnCssClass = singleColumn ? "col-sm-12" : "col-sm-6";
            // Markdig has HTML-escaped a paragraph reading --->>> ... <<<--- by this point. The
            // replacement closes the current column, puts the enclosed content in a second column
            // of the same row, then closes that row and opens a new row and column. Singleline
            // lets the match span lines, and the lookahead keeps it from running past an end
            // marker.
            templateContent = Regex.Replace(templateContent,
                "<p>---&gt;&gt;&gt;</p>((?!<p>&lt;&lt;&lt;---</p>).*?)<p>&lt;&lt;&lt;---</p>",
                $"</div><div class=\"{columnCssClass}\">$1</div></div><div class=\"row\"><div class=\"{columnCssClass}\">",
                RegexOptions.Singleline);

            return templateContent;
        }

        private static string WrapContentBlocksIntoSections(string htmlContent, bool singleColumn)
        {
            bool sectionOpen = false;
            var newHtmlContent = new StringBuilder();

            // Only top-level elements are walked. Each H1 to H3 closes any open section and starts
            // a new one: the heading, then an opened row and column. E.g. <h2>A</h2><p>x</p>
            // becomes <section><h2>A</h2><div class="row"><div
            // class="col-sm-6"><p>x</p></div></div></section>. Elements before the first heading
            // stay unwrapped.
            var elements = CQ.Create(htmlContent).Elements.ToList();
            foreach (IDomElement element in elements)
            {
                if (new[] { "H1", "H2", "H3" }.Contains(element.NodeName))
                {
                    var content = CQ.Create(element);
                    // The first anchor in the heading that has a name attribute supplies the
                    // section id.
                    var anchorName = content.Find("a")
                        .Where(x => x.HasAttribute("name"))
                        .Select(x => x.Attributes["name"])
                        .FirstOrDefault();

                    var columnCssClass = singleColumn ? "col-sm-12" : "col-sm-6";
                    if (sectionOpen)
                    {
                        newHtmlContent.Append("</div></div></section>");
                    }

                    newHtmlContent.AppendFormat("<section{0}>", anchorName == null ? null : $" id=\"{anchorName}\"");
                    newHtmlContent.AppendFormat(@"{0}<div class=""row""><div class=""{1}"">",
                        content.Render(), columnCssClass);
                    sectionOpen = true;
                }
                else
                {
                    newHtmlContent.Append(element.OuterHTML);
                }
            }

            if (sectionOpen)
            {
                newHtmlContent.Append("</div></div></section>");
            }

            return newHtmlContent.ToString();
        }

        /// <summary>
        /// Lists nodes depth-first, each parent before its subsites, so First and DistinctBy on the
        /// result prefer higher and earlier entries.
        /// </summary>
        private IList<SitemapNode> Flatten(IEnumerable<SitemapNode> source)
        {
            var results = new List<SitemapNode>();
            foreach (var item in source)
            {
                results.Add(item);
                if (item.Subsites != null)
                {
                    results.AddRange(Flatten(item.Subsites));
                }
            }

            return results;
        }
    }
}
