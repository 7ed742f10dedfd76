// Stand-in for Windows Management Instrumentation: the WQL that the project writes,
// SELECT * | props FROM Class [WHERE Prop op literal, joined by AND / OR, with parentheses].
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class Wql
    {
        public string ClassName { get; private set; }
        private Func<Func<string, object>, bool> _where = x => true;
        private static readonly Regex Dmtf = new Regex(@"^\d{14}\.\d{6}[+-]\d{3}$");
        private readonly List<string> _tokens = new List<string>();
        private int _pos;

        public Wql(string query)
        {
            Tokenize(query);
            Expect("SELECT");
            while (_pos < _tokens.Count && !Is("FROM"))
            {
                _pos++;
            }
            Expect("FROM");
            ClassName = Next();
            if (Is("WHERE"))
            {
                _pos++;
                _where = ParseOr();
            }
            if (_pos < _tokens.Count)
            {
                throw new ManagementException("Invalid query: " + query);
            }
        }

        public bool Matches(Func<string, object> property)
        {
            return _where(property);
        }

        private Func<Func<string, object>, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Is("OR"))
            {
                _pos++;
                var l = left;
                var r = ParseAnd();
                left = p => l(p) || r(p);
            }
            return left;
        }

        private Func<Func<string, object>, bool> ParseAnd()
        {
            var left = ParsePrimary();
            while (Is("AND"))
            {
                _pos++;
                var l = left;
                var r = ParsePrimary();
                left = p => l(p) && r(p);
            }
            return left;
        }

        private Func<Func<string, object>, bool> ParsePrimary()
        {
            if (Is("("))
            {
                _pos++;
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            string name = Next();
            string op = Next();
            string literal = Next();
            bool isText = literal.StartsWith("'");
            string text = isText ? literal.Substring(1) : literal;
            return p => Compare(p(name), text, isText, op);
        }

        private static bool Compare(object value, string literal, bool isText, string op)
        {
            if (value == null)
            {
                return false;
            }
            int c;
            if (!isText && !(value is string) && !(value is bool) && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                c = Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(number);
            }
            else if (value is string text && Dmtf.IsMatch(text) && Dmtf.IsMatch(literal))
            {
                // DMTF datetimes compare as points in time, whatever their UTC offsets
                c = ManagementDateTimeConverter.ToDateTime(text).CompareTo(ManagementDateTimeConverter.ToDateTime(literal));
            }
            else
            {
                c = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return c == 0;
                case "<>":
                case "!=": return c != 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                default: throw new ManagementException("Invalid operator: " + op);
            }
        }

        private bool Is(string keyword)
        {
            return _pos < _tokens.Count && string.Equals(_tokens[_pos], keyword, StringComparison.OrdinalIgnoreCase);
        }

        private void Expect(string keyword)
        {
            if (!Is(keyword))
            {
                throw new ManagementException("Invalid query: " + keyword + " expected");
            }
            _pos++;
        }

        private string Next()
        {
            if (_pos >= _tokens.Count)
            {
                throw new ManagementException("Invalid query: unexpected end");
            }
            return _tokens[_pos++];
        }

        private void Tokenize(string query)
        {
            int i = 0;
            while (i < query.Length)
            {
                char ch = query[i];
                if (char.IsWhiteSpace(ch) || ch == ',')
                {
                    i++;
                }
                else if (ch == '\'' || ch == '"')
                {
                    // a text literal, kept with its opening quote; \ escapes the next character
                    var sb = new StringBuilder("'");
                    for (i++; i < query.Length && query[i] != ch; i++)
                    {
                        if (query[i] == '\\' && i + 1 < query.Length)
                        {
                            i++;
                        }
                        sb.Append(query[i]);
                    }
                    i++;
                    _tokens.Add(sb.ToString());
                }
                else if ("()=".IndexOf(ch) >= 0)
                {
                    _tokens.Add(ch.ToString());
                    i++;
                }
                else if ("<>!".IndexOf(ch) >= 0)
                {
                    int len = i + 1 < query.Length && (query[i + 1] == '=' || query[i + 1] == '>') ? 2 : 1;
                    _tokens.Add(query.Substring(i, len));
                    i += len;
                }
                else
                {
                    int start = i;
                    while (i < query.Length && !char.IsWhiteSpace(query[i]) && "()=<>!,'\"".IndexOf(query[i]) < 0)
                    {
                        i++;
                    }
                    _tokens.Add(query.Substring(start, i - start));
                }
            }
        }
    }
}
