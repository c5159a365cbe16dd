// Stand-in for the CsQuery package, which no registry here serves: only the members that
// DocumentationGenerator calls, handing the parsing on to HtmlAgilityPack.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace CsQuery
{
    public interface IDomObject
    {
        string NodeName { get; }

        string OuterHTML { get; }

        IDictionary<string, string> Attributes { get; }

        bool HasAttribute(string name);
    }

    public interface IDomElement : IDomObject
    {
    }

    public class CQ : IEnumerable<IDomObject>
    {
        private readonly List<HtmlNode> _nodes;

        private CQ(IEnumerable<HtmlNode> nodes)
        {
            _nodes = nodes.ToList();
        }

        public static CQ Create(string html)
        {
            var document = new HtmlDocument();
            document.LoadHtml(html);
            return new CQ(document.DocumentNode.ChildNodes);
        }

        public static CQ Create(IDomElement element) => new CQ(new[] { ((DomElement)element).Node });

        public IEnumerable<IDomElement> Elements =>
            _nodes.Where(n => n.NodeType == HtmlNodeType.Element).Select(n => new DomElement(n));

        /// <summary>
        /// Find treats the selector as a bare tag name through HtmlAgilityPack's Descendants, so
        /// only element-name selectors such as "section" match in this stub, unlike CsQuery, which
        /// accepts full CSS selectors such as ".row" or "#id".
        /// </summary>
        public CQ Find(string selector) => new CQ(_nodes.SelectMany(n => n.Descendants(selector)));

        public string Render() => string.Concat(_nodes.Select(n => n.OuterHtml));

        public IEnumerator<IDomObject> GetEnumerator() =>
            _nodes.Select(n => (IDomObject)new DomElement(n)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private class DomElement : IDomElement
        {
            public DomElement(HtmlNode node)
            {
                Node = node;
            }

            public HtmlNode Node { get; }

            public string NodeName => Node.Name.ToUpperInvariant();

            public string OuterHTML => Node.OuterHtml;

            public IDictionary<string, string> Attributes =>
                Node.Attributes.GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.First().Value);

            public bool HasAttribute(string name) => Node.Attributes.Contains(name);
        }
    }
}
