// Stand-in for the Appccelerate.CommandLineParser package, which no registry here serves:
// only the members that ParsedCommandLineArguments calls, with the package's conventions
// (-name value, -name for a switch, --longAlias in place of -name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Appccelerate.CommandLineParser
{
    public class CommandLineConfiguration
    {
        internal List<Argument> Arguments { get; } = new List<Argument>();
    }

    internal class Argument
    {
        public string Name;
        public string LongAlias;
        public string Placeholder;
        public string Description;
        public bool IsRequired;
        public Action<string> NamedCallback;
        public Action SwitchCallback;

        public string Value => Placeholder == null ? "" : $" <{Placeholder}>";
    }

    public class CommandLineParserConfigurator
    {
        private readonly CommandLineConfiguration _configuration = new CommandLineConfiguration();

        private Argument Current => _configuration.Arguments.Last();

        public static CommandLineParserConfigurator Create() => new CommandLineParserConfigurator();

        public CommandLineParserConfigurator WithNamed(string name, Action<string> callback) =>
            Add(new Argument { Name = name, NamedCallback = callback });

        public CommandLineParserConfigurator WithSwitch(string name, Action callback) =>
            Add(new Argument { Name = name, SwitchCallback = callback });

        public CommandLineParserConfigurator HavingLongAlias(string longAlias)
        {
            Current.LongAlias = longAlias;
            return this;
        }

        public CommandLineParserConfigurator Required()
        {
            Current.IsRequired = true;
            return this;
        }

        public CommandLineParserConfigurator DescribedBy(string placeholder, string description)
        {
            Current.Placeholder = placeholder;
            return DescribedBy(description);
        }

        public CommandLineParserConfigurator DescribedBy(string description)
        {
            Current.Description = description;
            return this;
        }

        public CommandLineConfiguration BuildConfiguration() => _configuration;

        private CommandLineParserConfigurator Add(Argument argument)
        {
            _configuration.Arguments.Add(argument);
            return this;
        }
    }

    public class ParseResult
    {
        public ParseResult(bool succeeded, string message)
        {
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; }

        public string Message { get; }
    }

    public class CommandLineParser
    {
        private readonly CommandLineConfiguration _configuration;

        public CommandLineParser(CommandLineConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ParseResult Parse(string[] args)
        {
            var given = new List<Argument>();
            for (var i = 0; i < args.Length; i++)
            {
                var argument = _configuration.Arguments
                    .FirstOrDefault(a => args[i] == "-" + a.Name || args[i] == "--" + a.LongAlias);
                if (argument == null)
                    return new ParseResult(false, $"unknown argument '{args[i]}'");

                if (argument.SwitchCallback != null)
                    argument.SwitchCallback();
                else if (i + 1 < args.Length)
                    argument.NamedCallback(args[++i]);
                else
                    return new ParseResult(false, $"value of named argument '{args[i]}' is missing");

                given.Add(argument);
            }

            var missing = _configuration.Arguments.FirstOrDefault(a => a.IsRequired && !given.Contains(a));
            return missing == null
                ? new ParseResult(true, null)
                : new ParseResult(false, $"required named argument '{missing.Name}' is missing");
        }
    }

    public class Usage
    {
        public Usage(string arguments, string options)
        {
            Arguments = arguments;
            Options = options;
        }

        public string Arguments { get; }

        public string Options { get; }
    }

    public class UsageComposer
    {
        private readonly CommandLineConfiguration _configuration;

        public UsageComposer(CommandLineConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Usage Compose()
        {
            var arguments = _configuration.Arguments;
            return new Usage(
                string.Join(" ", arguments.Select(a => a.IsRequired ? $"-{a.Name}{a.Value}" : $"[-{a.Name}{a.Value}]")),
                string.Join(Environment.NewLine,
                    arguments.Select(a => $"-{a.Name}, --{a.LongAlias}{a.Value}\t{a.Description}")));
        }
    }

    public static class Indenter
    {
        public static string IndentBy(string text, int indentation) =>
            Regex.Replace(text, "^", new string(' ', indentation), RegexOptions.Multiline);
    }
}
