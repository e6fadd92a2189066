// Stands in for FluentCommandLineParser (Fclp), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fclp
{
    public class HelpCommandLineOption
    {
        private Action<string> _callback;

        public HelpCommandLineOption(string[] names)
        {
            Names = names;
        }

        public string[] Names { get; }

        public HelpCommandLineOption Callback(Action<string> callback)
        {
            _callback = callback;
            return this;
        }

        /// <summary>Passes a text listing every option and its description to the help callback.</summary>
        public void ShowHelp(IEnumerable<ICommandLineOption> options)
        {
            var rows = options
                .Select(o => new
                {
                    Names = string.Join(", ", new[] { o.ShortName == null ? null : "-" + o.ShortName, o.LongName == null ? null : "--" + o.LongName }.Where(n => n != null)),
                    o.Description
                })
                .ToList();
            var width = rows.Count == 0 ? 0 : rows.Max(r => r.Names.Length);

            var text = new StringBuilder();
            foreach (var row in rows)
            {
                text.AppendLine(("  " + row.Names.PadRight(width) + "  " + row.Description).TrimEnd());
            }

            _callback?.Invoke(text.ToString());
        }
    }
}
