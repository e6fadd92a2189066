// Stands in for FluentCommandLineParser (Fclp), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fclp
{
    public interface ICommandLineOption
    {
        string ShortName { get; }
        string LongName { get; }
        string Description { get; }

        /// <summary>Converts the values given on the command line and calls back; returns an error or null.</summary>
        string Bind(List<string> values);

        /// <summary>Calls back with the default when one was set; returns null.</summary>
        string BindDefault();
    }

    public class CommandLineOption<T> : ICommandLineOption
    {
        private Action<T> _callback;
        private T _default;
        private bool _hasDefault;

        public CommandLineOption(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; }
        public string LongName { get; }
        public string Description { get; private set; }

        public CommandLineOption<T> Callback(Action<T> callback)
        {
            _callback = callback;
            return this;
        }

        public CommandLineOption<T> SetDefault(T value)
        {
            _default = value;
            _hasDefault = true;
            return this;
        }

        public CommandLineOption<T> WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public string BindDefault()
        {
            if (_hasDefault)
            {
                _callback?.Invoke(_default);
            }

            return null;
        }

        public string Bind(List<string> values)
        {
            object parsed;
            var type = typeof(T);
            var first = values.FirstOrDefault();

            if (type == typeof(bool))
            {
                // A bare flag is true; a following "true"/"false" is read, anything else is left alone.
                parsed = first == null || !bool.TryParse(first, out var flag) || flag;
            }
            else if (type == typeof(List<string>))
            {
                parsed = values.ToList();
            }
            else if (first == null)
            {
                return $"Option '{Name}' expects a value.";
            }
            else if (type == typeof(string))
            {
                parsed = first;
            }
            else if (!int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                return $"Option '{Name}': '{first}' is not a valid integer.";
            }
            else
            {
                parsed = number;
            }

            _callback?.Invoke((T)parsed);
            return null;
        }

        private string Name => LongName ?? ShortName;
    }
}
