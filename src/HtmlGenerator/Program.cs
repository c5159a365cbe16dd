/*
 * Entry point of the generator. Main first re-runs the assembly in a second AppDomain and does its
 * work there. In that domain it parses arguments, prepares the output directory, copies assets,
 * compiles the embedded layout into RazorEngine and hands over to DocumentationGenerator. Exit
 * code 0 means success, 1 means bad arguments and 500 means an exception during generation.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using RazorEngine;

namespace GitHubPagesGenerator
{
    class Program
    {
        /// <summary>
        /// Resolved once and shared by the version line, the template resource lookup and the
        /// linker-time read.
        /// </summary>
        private static readonly Lazy<Assembly> _thisAssembly = new Lazy<Assembly>(() => typeof(Program).Assembly);

        private const int ExitCodeSuccess = 0;
        private const int ExitCodeBadArguments = 1;
        private const int ExitInternalError = 500;

        private static int Main(string[] args)
        {
            const string applicationName = nameof(GitHubPagesGenerator);

            // In the default domain, Main only launches the second domain and returns its exit
            // code. The nested Main sees a non-default domain and does the real work.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                return SwitchAppDomain(args);
                // RazorEngine cannot clean up from the default appdomain. 
            }

            var arguments = ParsedCommandLineArguments.Create(args);
            if (!arguments.AreValid)
            {
                Console.WriteLine("Arguments: " + string.Join(" ", args));
                return ExitCodeBadArguments;
            }

            try
            {
                Console.WriteLine($"{_thisAssembly.Value.GetName().Name} version {_thisAssembly.Value.GetName().Version} ({GetLinkerTime():R})");
                if (!Directory.Exists(arguments.OutputDirectory))
                {
                    Directory.CreateDirectory(arguments.OutputDirectory);
                    Console.WriteLine();
                    Console.WriteLine("Created working directory: " + Path.GetFullPath(arguments.OutputDirectory));
                }

                Console.WriteLine($"Run {applicationName} with arguments: {arguments}");

                CopyRedistFolderToOutputDirectory(arguments.ContentDirectory, arguments.OutputDirectory);

                // Must come before Render, because every page template names the layout compiled
                // here.
                InitializeRazorEngine();
                var renderer = new DocumentationGenerator();
                renderer.Render(arguments.InputDirectory, arguments.SitemapFile, arguments.OutputDirectory,
                    arguments.Subtitle, arguments.FullWidth);

                Console.WriteLine($@"Documentation generation done");
                Console.WriteLine();

                return ExitCodeSuccess;
            }
            catch (Exception e)
            {
                // Any exception from directory setup, asset copying or rendering is printed in
                // full and becomes exit code 500.
                Console.WriteLine(e);
                return ExitInternalError;
            }
        }

        /// <summary>
        /// Replaces outputDirectory/assets with a copy of contentDirectory/assets. Paths are mapped
        /// by replacing the source prefix, so with content web and output out, web/assets/css/a.css
        /// becomes out/assets/css/a.css. A missing source folder makes the directory listing throw,
        /// which Main reports as exit code 500.
        /// </summary>
        private static void CopyRedistFolderToOutputDirectory(string contentDirectory, string outputDirectory)
        {
            var sourceDir = Path.Combine(contentDirectory, "assets");
            var destDir = Path.Combine(outputDirectory, "assets");
            if (Directory.Exists(destDir))
                Directory.Delete(destDir, true);

            //Now Create all of the directories
            Directory.CreateDirectory(destDir);
            foreach (string dirPath in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                string newDirectory = dirPath.Replace(sourceDir, destDir);
                Directory.CreateDirectory(newDirectory);
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string filePath in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
            {
                string newFilePath = filePath.Replace(sourceDir, destDir);
                File.Copy(filePath, newFilePath, true);
            }
        }

        private static int SwitchAppDomain(string[] args)
        {
            Console.WriteLine("Switching to second AppDomain, for RazorEngine...");

            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase
            };
            var current = AppDomain.CurrentDomain;
            var strongNames = new StrongName[]
            {
                // add references that need to be resolved from other appDomain...
            };

            // The new domain reuses this domain's setup information and runs with unrestricted
            // permissions.
            var domain = AppDomain.CreateDomain(
                "ApiServiceDocumentationGeneratorDomain",
                null,
                current.SetupInformation,
                new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted),
                strongNames);

            // Runs this same executable's entry point in the new domain with the same arguments
            // and returns its exit code.
            return domain.ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
        }

        private static void InitializeRazorEngine()
        {
            // Enable base templates for subsite rendering
            var resourceNames = _thisAssembly.Value.GetManifestResourceNames()
                .Where(x => x.Contains("BasicTemplate.cshtml"))
                .ToList();

            foreach (var resource in resourceNames)
            {
                var stream = _thisAssembly.Value.GetManifestResourceStream(resource);
                using var sr = new StreamReader(stream);
                // Strips the namespace and the leading dot, so
                // GitHubPagesGenerator.BasicTemplate.cshtml becomes BasicTemplate.cshtml, the name
                // used by the pages' layout directive.
                var name = resource.Replace(typeof(Program).Namespace, "").Trim('.');
                Razor.Compile(sr.ReadToEnd(), name);
            }
        }

        private static DateTime GetLinkerTime()
        {
            string filePath = _thisAssembly.Value.Location;
            const int peHeaderOffset = 60;
            const int linkerTimestampOffset = 8;
            byte[] b = new byte[2048];

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                fs.Read(b, 0, 2048);
            }

            // Per the PE format, the 32-bit value at byte 60 is the offset of the PE header. The
            // value 8 bytes past that offset is the linker timestamp in seconds since 1970 UTC.
            // Both values must lie in the first 2048 bytes read.
            int i = BitConverter.ToInt32(b, peHeaderOffset);
            int secondsSince1970 = BitConverter.ToInt32(b, i + linkerTimestampOffset);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(secondsSince1970);
            return dt;
        }
    }
}
