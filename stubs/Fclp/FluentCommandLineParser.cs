// Stands in for FluentCommandLineParser (Fclp), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fclp
{
    /// <summary>
    /// Parses "-x value", "--name value", "--name=value" and "-x:value". Bare bools are true;
    /// lists take the values up to the next option; options nobody set up are ignored.
    /// Callbacks fire in setup order, with the default when the option is absent and one was set.
    /// When help is asked for, the help is shown and no option is bound.
    /// </summary>
    public class FluentCommandLineParser
    {
        private readonly List<ICommandLineOption> _options = new List<ICommandLineOption>();

        public FluentCommandLineParser()
        {
            HelpOption = new HelpCommandLineOption(new string[0]);
        }

        public IEnumerable<ICommandLineOption> Options => _options;

        public HelpCommandLineOption HelpOption { get; private set; }

        public CommandLineOption<T> Setup<T>(char shortName, string longName) => Add(new CommandLineOption<T>(shortName.ToString(), longName));

        public CommandLineOption<T> Setup<T>(char shortName) => Add(new CommandLineOption<T>(shortName.ToString(), null));

        public CommandLineOption<T> Setup<T>(string longName) => Add(new CommandLineOption<T>(null, longName));

        public HelpCommandLineOption SetupHelp(params string[] names)
        {
            HelpOption = new HelpCommandLineOption(names);
            return HelpOption;
        }

        public CommandLineParserResult Parse(string[] args)
        {
            var given = new Dictionary<ICommandLineOption, List<string>>();
            var helpCalled = false;
            List<string> current = null;

            foreach (var arg in args ?? new string[0])
            {
                if (arg == null)
                {
                    continue;
                }

                if (!IsOptionToken(arg))
                {
                    current?.Add(StripQuotes(arg));
                    continue;
                }

                var name = arg.TrimStart('-');
                string inlineValue = null;
                var split = name.IndexOfAny(new[] { '=', ':' });
                if (split > 0)
                {
                    inlineValue = name.Substring(split + 1);
                    name = name.Substring(0, split);
                }

                if (HelpOption.Names.Contains(name))
                {
                    helpCalled = true;
                    current = null;
                    continue;
                }

                var option = _options.FirstOrDefault(o => o.ShortName == name || o.LongName == name);
                if (option == null)
                {
                    // Unknown options and their values are skipped.
                    current = null;
                    continue;
                }

                current = new List<string>();
                given[option] = current; // the last occurrence wins
                if (inlineValue != null)
                {
                    current.Add(StripQuotes(inlineValue));
                }
            }

            if (helpCalled)
            {
                HelpOption.ShowHelp(_options);
                return new CommandLineParserResult(new List<string>());
            }

            var errors = new List<string>();
            foreach (var option in _options)
            {
                var error = given.TryGetValue(option, out var values) ? option.Bind(values) : option.BindDefault();
                if (error != null)
                {
                    errors.Add(error);
                }
            }

            return new CommandLineParserResult(errors);
        }

        // "-" followed by a name; "-5" or "-1.5" stays a value.
        private static bool IsOptionToken(string arg)
        {
            var name = arg.TrimStart('-');
            return arg.StartsWith("-") && name.Length > 0
                && !double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private static string StripQuotes(string value)
        {
            return value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")
                ? value.Substring(1, value.Length - 2)
                : value;
        }

        private CommandLineOption<T> Add<T>(CommandLineOption<T> option)
        {
            _options.Add(option);
            return option;
        }
    }

    public class CommandLineParserResult
    {
        private readonly List<string> _errors;

        public CommandLineParserResult(List<string> errors)
        {
            _errors = errors;
        }

        public bool HasErrors => _errors.Count > 0;

        public string ErrorText => string.Join(Environment.NewLine, _errors);
    }
}
