/*
 * Runs the generator as a child process against a throwaway copy of the example site, then checks
 * its exit code, its standard output and the files it writes there. xUnit builds a new instance
 * for each test, so the constructor gives every test its own copy, and Dispose removes it
 * afterwards; a test may therefore rewrite or delete files in it without touching the others. Run
 * uses the copy as working directory, so relative arguments such as "-i ." and the paths given to
 * Read both resolve inside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GitHubPagesGenerator.Tests
{
    // Starts the built HtmlGenerator.exe with mono, as its users do, on a fresh copy of example/.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The test's build output folder, where Run and the constructor expect HtmlGenerator.exe
        /// and the example folder to lie.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string[] Pages = { "index.html", "guide.html", "about.html", "contact.html" };

        /// <summary>
        /// A random name under the temp folder; the directory exists only once the constructor's
        /// CreateDirectory calls have made it.
        /// </summary>
        private readonly string _site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            var example = Path.Combine(BaseDirectory, "example");
            foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                // The remainder keeps its leading separator, e.g. example +
                // "/content/assets/site.css" gives _site + "/content/assets/site.css"; plain
                // concatenation is used because Path.Combine would drop _site for a rooted second
                // part.
                var copy = _site + file.Substring(example.Length);
                // Creates any missing parent folders and does nothing for folders that already
                // exist, so nested files copy in any order.
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        /// <summary>
        /// Deletes recursively, since the runs add an output folder to the copy.
        /// </summary>
        public void Dispose() => Directory.Delete(_site, true);

        [Fact]
        public void RendersTheExampleSite()
        {
            // All three directories are relative to the copy, which Run makes the working
            // directory.
            var (exitCode, output) = Run("-i . -o output -c content");

            Assert.Equal(0, exitCode);
            Assert.Contains("Switching to second AppDomain", output);
            Assert.Contains("HtmlGenerator version", output);
            Assert.Contains("Documentation generation done", output);
            foreach (var page in Pages)
            {
                var html = Read("output/" + page);
                // Every rendered page must carry a link text for each of the six titles.
                Assert.All(new[] { "Home", "Guide", "Install", "Usage", "About", "Contact" },
                    title => Assert.Contains(">" + title + "</a>", html));
                // The current entry must link to the page being checked; \s* lets whitespace or
                // line breaks sit between the two tags.
                Assert.Matches($"<li class=\"current\">\\s*<a href=\"{page}\">", html);
                Assert.Contains("<title>docs</title>", html);
                Assert.Contains("<main class=\"container\">", html);
            }

            var index = Read("output/index.html");
            // The welcome section opens with two half-width columns, the second holding the block
            // between the markers.
            Assert.Contains("<section id=\"welcome\"><h1><a name=\"welcome\"></a>Welcome</h1><div class=\"row\"><div class=\"col-sm-6\"><p>This site", index);
            Assert.Contains("</p></div><div class=\"col-sm-6\"><p>A block between the markers stands in a column of its own.</p></div></div><div class=\"row\">", index);
            Assert.Contains("<section id=\"next\"><h2>", index);
            // The HTML-encoded form of >>> must not appear anywhere on the page.
            Assert.DoesNotContain("&gt;&gt;&gt;", index);

            var guide = Read("output/guide.html");
            Assert.Contains("<section id=\"install\">", guide);
            Assert.Contains("Install mono-complete.", guide);
            Assert.Contains("Start HtmlGenerator.exe", guide);
            // The run must leave its markdown source unchanged: the copy is compared with the file
            // in the build folder.
            Assert.Equal(File.ReadAllText(Path.Combine(BaseDirectory, "example", "guide.md")), Read("guide.md"));
            // Install is rendered as a section of guide.html, not as a page of its own.
            Assert.False(File.Exists(Path.Combine(_site, "output", "install.html")));

            // Assets must reach the output byte for byte.
            Assert.Equal(Read("content/assets/site.css"), Read("output/assets/site.css"));
        }

        [Fact]
        public void LongAliasesSetFullWidthAndSubtitle()
        {
            var (exitCode, _) = Run("--inputDirectory . --outputDirectory output --contentDirectory content " +
                                    "--sitemapFile Sitemap.json --subtitle Handbook --fullwidth");

            Assert.Equal(0, exitCode);
            var index = Read("output/index.html");
            Assert.Contains("<title>Handbook</title>", index);
            Assert.Contains("<main class=\"container-fluid\">", index);
            // With --fullwidth the marker block spans all twelve columns instead of six.
            Assert.Contains("<div class=\"col-sm-12\"><p>A block between", index);
            Assert.DoesNotContain("col-sm-6", index);
        }

        [Fact]
        public void SkipsEntriesThatAreNoMarkdownFileAndRendersTheOthers()
        {
            // Overwrites the copied sitemap with a source that is no markdown file, one that does
            // not exist and one valid page.
            File.WriteAllText(Path.Combine(_site, "Sitemap.json"), "[" +
                "{ \"Title\": \"Notes\", \"Source\": \"notes.txt\", \"Target\": \"notes.html\" }," +
                "{ \"Title\": \"Gone\", \"Source\": \"gone.md\", \"Target\": \"gone.html\" }," +
                "{ \"Title\": \"About\", \"Source\": \"about.md\", \"Target\": \"about.html\" }]");

            var (exitCode, output) = Run("-i . -o output -c content");

            Assert.Equal(0, exitCode);
            Assert.Contains("Skip rendering of site 'Notes'", output);
            Assert.Contains("Skip rendering of site 'Gone'", output);
            Assert.Contains("A plain page.", Read("output/about.html"));
            // GetFiles lists only the top level, so assets copied to output/assets are not counted
            // here.
            Assert.Equal(new[] { "about.html" }, Directory.GetFiles(Path.Combine(_site, "output")).Select(Path.GetFileName));
        }

        [Fact]
        public void ErrorsEndWithTheirExitCodes()
        {
            // With no arguments the required -i is reported first, followed by the usage text.
            var (exitCode, output) = Run("");
            Assert.Equal(1, exitCode);
            Assert.Contains("required named argument 'i' is missing", output);
            Assert.Contains("usage: -i <inputDirectory> -o <outputDirectory> -c <contentDirectory> [-s <sitemapFile>]", output);
            // Options are listed indented by four spaces.
            Assert.Contains("    -fw, --fullwidth", output);

            (exitCode, output) = Run("-i . -o output -c content --unknown");
            Assert.Equal(1, exitCode);
            Assert.Contains("unknown argument '--unknown'", output);

            (exitCode, output) = Run("-i . -o output -c content -s missing.json");
            Assert.Equal(1, exitCode);
            // The message carries the sitemap's full path inside the copy.
            Assert.Contains("Unable to read sitemap file: " + Path.Combine(_site, "missing.json"), output);

            // Without content/assets the run fails while copying assets.
            Directory.Delete(Path.Combine(_site, "content", "assets"), true);
            (exitCode, output) = Run("-i . -o output -c content");
            // 500 & 0xFF is 244, the status the process reports.
            Assert.Equal(500 & 0xFF, exitCode); // the program returns 500; a POSIX exit status keeps its low byte
            Assert.Contains("DirectoryNotFoundException", output);
        }

        private string Read(string path) => File.ReadAllText(Path.Combine(_site, path));

        private (int, string) Run(string arguments)
        {
            var exe = Path.Combine(BaseDirectory, "HtmlGenerator.exe");
            // The executable's path is quoted so that a build folder containing spaces stays one
            // argument; the remaining arguments pass through as written.
            var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = _site,
            };
            using var process = Process.Start(startInfo);
            // Reading all output before waiting keeps a full pipe from blocking the child while
            // the parent waits; standard error is not redirected, so only messages written to
            // standard output can be checked.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
