// Stand-in for the RazorEngine package, which no registry here serves: only the members that
// GitHubPagesGenerator calls. Microsoft.AspNet.Razor turns a template into code and CodeDom's
// CSharpCodeProvider compiles it in memory.
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Razor
    {
        private const string Namespace = "RazorEngine.Compiled";
        private const string ClassName = "Template";

        private static readonly ConcurrentDictionary<string, Type> Templates = new ConcurrentDictionary<string, Type>();

        public static void Compile(string razorTemplate, string name) =>
            Compile(razorTemplate, name, "RazorEngine.Templating.TemplateBase<dynamic>");

        public static void Compile<T>(string razorTemplate, string name) =>
            Compile(razorTemplate, name, $"RazorEngine.Templating.TemplateBase<{typeof(T).FullName}>");

        public static string Run<T>(string name, T model) => Run(name, model, null);

        private static void Compile(string razorTemplate, string name, string baseClass)
        {
            var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
            {
                DefaultBaseClass = baseClass,
                DefaultNamespace = Namespace,
                DefaultClassName = ClassName,
                GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral"),
            };
            host.NamespaceImports.Add("System");

            var code = new RazorTemplateEngine(host).GenerateCode(new StringReader(razorTemplate));
            if (!code.Success)
                throw new InvalidOperationException($"Template '{name}' cannot be parsed: " +
                                                    string.Join(Environment.NewLine, code.ParserErrors));

            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { typeof(Binder).Assembly, typeof(Enumerable).Assembly })
                .Where(a => !a.IsDynamic && a.Location != "")
                .Select(a => a.Location)
                .Distinct()
                .ToArray());

            var results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, code.GeneratedCode);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException($"Template '{name}' does not compile: " +
                                                    string.Join(Environment.NewLine,
                                                        results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));

            Templates[name] = results.CompiledAssembly.GetType(Namespace + "." + ClassName);
        }

        private static string Run(string name, object model, string body)
        {
            if (!Templates.TryGetValue(name, out var type))
                throw new InvalidOperationException($"No template is compiled under the name '{name}'");

            var template = (TemplateBase)Activator.CreateInstance(type);
            var output = template.Run(model, body);
            return template.Layout == null ? output : Run(template.Layout, model, output);
        }
    }
}

namespace RazorEngine.Templating
{
    public abstract class TemplateBase
    {
        private readonly StringBuilder _output = new StringBuilder();
        private string _body;

        public string Layout { get; set; }

        internal abstract object ModelObject { set; }

        public abstract void Execute();

        public void Write(object value) =>
            _output.Append(value is RawHtml raw ? raw.Html : WebUtility.HtmlEncode(Convert.ToString(value)));

        public void WriteLiteral(string literal) => _output.Append(literal);

        // What Razor generates for an attribute that holds code: it is left out when all its values are null or false.
        public void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix,
            params dynamic[] values)
        {
            var written = values.Where(v => v.Item2.Item1 != null && !false.Equals(v.Item2.Item1)).ToList();
            if (values.Length > 0 && written.Count == 0)
                return;

            WriteLiteral(prefix.Item1);
            foreach (var value in written)
            {
                WriteLiteral(value.Item1.Item1);
                if (value.Item3)
                    WriteLiteral(value.Item2.Item1);
                else
                    Write(value.Item2.Item1);
            }

            WriteLiteral(suffix.Item1);
        }

        public object RenderBody() => new RawHtml(_body);

        internal string Run(object model, string body)
        {
            ModelObject = model;
            _body = body;
            Execute();
            return _output.ToString();
        }

        private class RawHtml
        {
            public RawHtml(string html)
            {
                Html = html;
            }

            public string Html { get; }
        }
    }

    public abstract class TemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }

        internal override object ModelObject
        {
            set => Model = (T)value;
        }
    }
}
