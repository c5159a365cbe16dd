/*
 * Parses and checks the generator's command-line options with Appccelerate.CommandLineParser.
 * Create builds every instance, and callers must check AreValid before reading the other
 * properties. The input, output and content directories are required. The sitemap path, subtitle
 * and full-width switch have defaults.
 */
using System;
using System.IO;
using Appccelerate.CommandLineParser;

namespace GitHubPagesGenerator
{
    public class ParsedCommandLineArguments
    {
        /// <summary>
        /// False when parsing failed or the sitemap file was not found. If parsing failed, the
        /// other properties are left null or false.
        /// </summary>
        public bool AreValid { get; private set; }

        /// <summary>
        /// Relative path containing .md files.
        /// </summary>
        public string InputDirectory { get; private set; }

        public string OutputDirectory { get; private set; }

        public string SitemapFile { get; private set; }

        public string Subtitle { get; private set; }

        public string ContentDirectory { get; private set; }

        public bool FullWidth { get; private set; }

        /// <summary>
        /// Used in the startup log line that Program prints before rendering.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(InputDirectory)}: {InputDirectory}, {nameof(OutputDirectory)}: {OutputDirectory}, {nameof(SitemapFile)}: {SitemapFile}, {nameof(Subtitle)}: {Subtitle}, {nameof(FullWidth)}: {FullWidth}";
        }

        public static ParsedCommandLineArguments Create(string[] args)
        {
            // The locals hold the defaults, and the parser's callbacks overwrite them as each
            // option is matched. For example, giving t as api replaces the docs subtitle.
            string? outputDirectory = null;
            string? contentDirectory = null;
            string? inputDirectory = null;
            string sitemapFile = "Sitemap.json";
            string subtitle = "docs";
            bool fullWidth = false;

            // Each short name has a long alias that sets the same local. fw is a switch that takes
            // no value and only turns full width on.
            var configuration = CommandLineParserConfigurator.Create()
                .WithNamed("i", o => { inputDirectory = o; })
                .HavingLongAlias("inputDirectory")
                .Required()
                .DescribedBy("inputDirectory", "Input directory")
                .WithNamed("o", o => { outputDirectory = o; })
                .HavingLongAlias("outputDirectory")
                .Required()
                .DescribedBy("outputDirectory", "Output directory")
                .WithNamed("c", o => { contentDirectory = o; })
                .HavingLongAlias("contentDirectory")
                .Required()
                .DescribedBy("contentDirectory", "Content directory with assets folder. Will be copied to output")
                .WithNamed("s", o => { sitemapFile = o; })
                .HavingLongAlias("sitemapFile")
                .DescribedBy("sitemapFile", "Path to sitemap file (including filename)")
                .WithNamed("t", o => { subtitle = o; })
                .HavingLongAlias("subtitle")
                .DescribedBy("subtitle", "Short document subtitle. (default docs)")
                .WithSwitch("fw", () => { fullWidth = true; })
                .HavingLongAlias("fullwidth")
                .DescribedBy("Generated page should be full width not two column")
                .BuildConfiguration();

            var parser = new CommandLineParser(configuration);
            var parseResult = parser.Parse(args);

            // On failure, the parser's message and the generated usage text are printed, and a
            // default instance is returned with AreValid false.
            if (!parseResult.Succeeded)
            {
                var usageComposer = new UsageComposer(configuration);

                var usage = usageComposer.Compose();
                Console.WriteLine(parseResult.Message);

                Console.WriteLine("usage: " + usage.Arguments);
                Console.WriteLine("options");
                Console.WriteLine(Indenter.IndentBy(usage.Options, 4));
                Console.WriteLine();
                return new ParsedCommandLineArguments();
            }

            var parsedArgs = new ParsedCommandLineArguments()
            {
                AreValid = true,
                InputDirectory = inputDirectory,
                OutputDirectory = outputDirectory,
                SitemapFile = sitemapFile,
                Subtitle = subtitle,
                ContentDirectory = contentDirectory,
                FullWidth = fullWidth
            };

            // The sitemap path is checked against the current working directory, and the full path
            // is printed to show where the file was looked for.
            if (!File.Exists(parsedArgs.SitemapFile))
            {
                parsedArgs.AreValid = false;
                Console.WriteLine("Unable to read sitemap file: " + Path.GetFullPath(parsedArgs.SitemapFile));
            }

            return parsedArgs;
        }
    }
}
