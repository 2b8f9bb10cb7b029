// Stands in for Fclp.FluentCommandLineParser (FluentCommandLineParser package). Syntax as Fclp's:
// [-|--]name[=|:| ]value, short flags may be grouped (-bt), booleans take true/false or a +/- suffix, a list takes
// every value up to the next option. The "/" prefix is not taken, so Unix paths stay values.
using System.Globalization;

namespace Fclp;

public class FluentCommandLineParser
{
    private readonly List<IOption> _options = new();

    public bool IsCaseSensitive { get; set; } = true;

    public ICommandLineOptionFluent<T> Setup<T>(char shortOption, string longOption)
    {
        var option = new Option<T>(shortOption.ToString(CultureInfo.InvariantCulture), longOption);
        _options.Add(option);
        return option;
    }

    /// <summary>
    /// Binds each set-up option to its value; a value that does not parse binds the default and is
    /// reported as an error. Arguments that match no option are left unbound and reported as
    /// additional options, as Fclp reports them.
    /// </summary>
    public ICommandLineParserResult Parse(string[] args)
    {
        var parsed = Group(args ?? Array.Empty<string>());
        var comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var errors = new List<string>();

        foreach (var option in _options)
        {
            var match = parsed.FirstOrDefault(p => p.Key.Equals(option.ShortName, comparison)
                                                   || (option.LongName != null && p.Key.Equals(option.LongName, comparison)));
            if (match == null)
            {
                option.BindDefault();
                continue;
            }

            parsed.Remove(match);
            if (!option.Bind(match))
            {
                errors.Add($"Option '{match.Key}' parse error. Provided value: '{string.Join(" ", match.Values)}'");
                option.BindDefault();
            }
        }

        return new ParserResult(errors, parsed.Select(p => new KeyValuePair<string, string>(p.Key, string.Join(" ", p.Values))).ToList());
    }

    private sealed record ParserResult(List<string> Errors, List<KeyValuePair<string, string>> Additional) : ICommandLineParserResult
    {
        public bool HasErrors => Errors.Count > 0;

        public string ErrorText => string.Join(Environment.NewLine, Errors);

        public IEnumerable<KeyValuePair<string, string>> AdditionalOptionsFound => Additional;
    }

    private static bool IsKey(string arg) =>
        arg.Length > 1 && arg[0] == '-' && arg != "--" && !double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    private static List<ParsedOption> Group(string[] args)
    {
        var result = new List<ParsedOption>();
        List<string> current = null;

        foreach (var arg in args)
        {
            if (!IsKey(arg))
            {
                current?.Add(arg);
                continue;
            }

            var isLong = arg.StartsWith("--", StringComparison.Ordinal);
            var key = arg.Substring(isLong ? 2 : 1);
            current = new List<string>();

            var separator = key.IndexOfAny(new[] { '=', ':' });
            if (separator >= 0)
            {
                current.Add(key.Substring(separator + 1));
                key = key.Substring(0, separator);
            }

            string suffix = null;
            if (key.Length > 1 && (key.EndsWith('+') || key.EndsWith('-')))
            {
                suffix = key.Substring(key.Length - 1);
                key = key.Substring(0, key.Length - 1);
            }

            if (!isLong && key.Length > 1)
            {
                // grouped short options share the values that follow
                result.AddRange(key.Select(c => new ParsedOption(c.ToString(), suffix, current)));
            }
            else
            {
                result.Add(new ParsedOption(key, suffix, current));
            }
        }

        return result;
    }

    private sealed record ParsedOption(string Key, string Suffix, List<string> Values);

    private interface IOption
    {
        string ShortName { get; }

        string LongName { get; }

        bool Bind(ParsedOption parsed);

        void BindDefault();
    }

    private sealed class Option<T> : IOption, ICommandLineOptionFluent<T>
    {
        private Action<T> _callback;
        private bool _hasDefault;
        private T _default;

        public Option(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; }

        public string LongName { get; }

        public ICommandLineOptionFluent<T> Callback(Action<T> callback)
        {
            _callback = callback;
            return this;
        }

        public ICommandLineOptionFluent<T> SetDefault(T value)
        {
            _default = value;
            _hasDefault = true;
            return this;
        }

        public void BindDefault()
        {
            if (_hasDefault) _callback?.Invoke(_default);
        }

        public bool Bind(ParsedOption parsed)
        {
            if (!TryParse(parsed, out var value)) return false;
            _callback?.Invoke((T)value);
            return true;
        }

        private static bool TryParse(ParsedOption parsed, out object value)
        {
            var values = parsed.Values;
            var single = values.Count == 1 ? values[0].Trim('"') : null;
            value = null;

            if (typeof(T) == typeof(bool))
            {
                if (values.Count == 0)
                {
                    value = parsed.Suffix != "-";
                    return true;
                }

                if (single != null && bool.TryParse(single, out var flag))
                {
                    value = flag;
                    return true;
                }

                return false;
            }

            if (typeof(T) == typeof(int))
            {
                if (single != null && int.TryParse(single, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                {
                    value = number;
                    return true;
                }

                return false;
            }

            if (typeof(T) == typeof(string))
            {
                if (values.Count == 0) return false;
                value = string.Join(" ", values).Trim('"');
                return true;
            }

            if (typeof(T) == typeof(List<string>))
            {
                if (values.Count == 0) return false;
                value = values.Select(v => v.Trim('"')).ToList();
                return true;
            }

            throw new NotSupportedException($"Options of type {typeof(T).Name} are not supported");
        }
    }
}
