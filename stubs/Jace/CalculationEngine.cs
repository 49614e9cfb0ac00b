// Stand-in for the Jace formula engine package, which no registry here serves. It is written for
// this program's math channels (see ScopeMathCalculator) and covers only what they use: variables
// looked up at evaluation time, numbers, + - * / % ^, comparisons, parentheses and the functions
// listed in the math channel usage text.

using System;
using System.Collections.Generic;
using System.Globalization;
using Formula = System.Func<System.Collections.Generic.Dictionary<string, double>, double>;

namespace Jace
{
    /// <summary>Thrown by <see cref="CalculationEngine.Build"/> when a formula cannot be parsed.</summary>
    public class ParseException : Exception
    {
        public ParseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Compiles formula text into a delegate evaluated against a variable dictionary.</summary>
    public class CalculationEngine
    {
        // Binary operator levels, lowest precedence first. Longer tokens come first within a level
        // so that "<=" is not read as "<".
        private static readonly string[][] Levels =
        {
            new[] { "<=", ">=", "==", "!=", "<", ">" },
            new[] { "+", "-" },
            new[] { "*", "/", "%" },
        };

        private static readonly Dictionary<string, Func<double, double, double>> Operators =
            new Dictionary<string, Func<double, double, double>>
            {
                { "<", (a, b) => a < b ? 1.0 : 0.0 },
                { "<=", (a, b) => a <= b ? 1.0 : 0.0 },
                { ">", (a, b) => a > b ? 1.0 : 0.0 },
                { ">=", (a, b) => a >= b ? 1.0 : 0.0 },
                { "==", (a, b) => a == b ? 1.0 : 0.0 },
                { "!=", (a, b) => a != b ? 1.0 : 0.0 },
                { "+", (a, b) => a + b },
                { "-", (a, b) => a - b },
                { "*", (a, b) => a * b },
                { "/", (a, b) => a / b },
                { "%", (a, b) => a % b },
            };

        // Function name -> (argument count, implementation).
        private static readonly Dictionary<string, Tuple<int, Func<double[], double>>> Functions =
            new Dictionary<string, Tuple<int, Func<double[], double>>>
            {
                { "abs", Function(1, a => Math.Abs(a[0])) },
                { "sqrt", Function(1, a => Math.Sqrt(a[0])) },
                { "log10", Function(1, a => Math.Log10(a[0])) },
                { "loge", Function(1, a => Math.Log(a[0])) },
                { "logn", Function(2, a => Math.Log(a[0], a[1])) },
                { "acos", Function(1, a => Math.Acos(a[0])) },
                { "acot", Function(1, a => Math.Atan(1.0 / a[0])) },
                { "asin", Function(1, a => Math.Asin(a[0])) },
                { "atan", Function(1, a => Math.Atan(a[0])) },
                { "cos", Function(1, a => Math.Cos(a[0])) },
                { "cot", Function(1, a => 1.0 / Math.Tan(a[0])) },
                { "csc", Function(1, a => 1.0 / Math.Sin(a[0])) },
                { "sec", Function(1, a => 1.0 / Math.Cos(a[0])) },
                { "sin", Function(1, a => Math.Sin(a[0])) },
                { "tan", Function(1, a => Math.Tan(a[0])) },
                { "floor", Function(1, a => Math.Floor(a[0])) },
                { "ceiling", Function(1, a => Math.Ceiling(a[0])) },
                { "truncate", Function(1, a => Math.Truncate(a[0])) },
                { "max", Function(2, a => Math.Max(a[0], a[1])) },
                { "min", Function(2, a => Math.Min(a[0], a[1])) },
                { "if", Function(3, a => a[0] != 0.0 ? a[1] : a[2]) },
            };

        private readonly CultureInfo culture;

        public CalculationEngine(CultureInfo cultureInfo)
        {
            culture = cultureInfo ?? throw new ArgumentNullException(nameof(cultureInfo));
        }

        /// <summary>
        /// Parses the formula once and returns a delegate that evaluates it with the variables it is
        /// given. Throws <see cref="ParseException"/> if the text is not a valid formula.
        /// </summary>
        public Func<Dictionary<string, double>, double> Build(string formulaText)
        {
            return new Parser(formulaText ?? string.Empty, culture).Parse();
        }

        private static Tuple<int, Func<double[], double>> Function(int argumentCount, Func<double[], double> body)
        {
            return Tuple.Create(argumentCount, body);
        }

        // Recursive-descent parser; every rule returns a closure built from its operands' closures.
        private class Parser
        {
            private readonly string text;
            private readonly CultureInfo culture;
            private readonly string decimalSeparator;
            private readonly string argumentSeparator;
            private int pos;

            public Parser(string text, CultureInfo culture)
            {
                this.text = text;
                this.culture = culture;
                decimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
                argumentSeparator = decimalSeparator == "," ? ";" : ",";
            }

            public Formula Parse()
            {
                Formula formula = ParseBinary(0);
                SkipWhiteSpace();
                if (pos < text.Length)
                    throw Error("Unexpected '" + text[pos] + "'");
                return formula;
            }

            // binary(n) := binary(n + 1) (operator-of-level-n binary(n + 1))*, left-associative.
            private Formula ParseBinary(int level)
            {
                if (level == Levels.Length)
                    return ParseUnary();
                Formula left = ParseBinary(level + 1);
                string op;
                while ((op = AcceptAny(Levels[level])) != null)
                {
                    Formula l = left;
                    Formula r = ParseBinary(level + 1);
                    Func<double, double, double> apply = Operators[op];
                    left = v => apply(l(v), r(v));
                }
                return left;
            }

            // unary := ("-" | "+") unary | power
            private Formula ParseUnary()
            {
                if (Accept("-"))
                {
                    Formula operand = ParseUnary();
                    return v => -operand(v);
                }
                return Accept("+") ? ParseUnary() : ParsePower();
            }

            // power := primary ("^" unary)?  Right-associative and binds tighter than unary minus.
            private Formula ParsePower()
            {
                Formula left = ParsePrimary();
                if (!Accept("^"))
                    return left;
                Formula right = ParseUnary();
                return v => Math.Pow(left(v), right(v));
            }

            // primary := "(" binary(0) ")" | number | name "(" arguments ")" | name
            private Formula ParsePrimary()
            {
                if (Accept("("))
                {
                    Formula inner = ParseBinary(0);
                    Expect(")");
                    return inner;
                }
                if (pos >= text.Length)
                    throw Error("Missing operand");
                if (IsDigit(pos) || AtDecimalSeparator())
                {
                    double number = ParseNumber();
                    return v => number;
                }
                if (!char.IsLetter(text[pos]) && text[pos] != '_')
                    throw Error("Unexpected '" + text[pos] + "'");
                int start = pos;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                    pos++;
                string name = text.Substring(start, pos - start);
                // A name that is not followed by "(" is always looked up as a variable, with its
                // case as written. Jace itself predefines the constants e and pi and by default
                // matches names without regard to case; this stub does neither, so "pi" here needs
                // a value in the dictionary.
                return Accept("(") ? ParseCall(name) : v => LookUp(v, name);
            }

            // Called after "name(" has been read.
            private Formula ParseCall(string name)
            {
                if (!Functions.TryGetValue(name, out var function))
                    throw Error("Unknown function '" + name + "'");
                var arguments = new List<Formula> { ParseBinary(0) };
                while (Accept(argumentSeparator))
                    arguments.Add(ParseBinary(0));
                Expect(")");
                if (arguments.Count != function.Item1)
                {
                    throw Error("Function '" + name + "' takes " + function.Item1
                        + " argument(s), not " + arguments.Count);
                }
                Formula[] args = arguments.ToArray();
                Func<double[], double> body = function.Item2;
                return v => body(Array.ConvertAll(args, arg => arg(v)));
            }

            // number := digits [separator digits] [("e" | "E") ["+" | "-"] digits]
            private double ParseNumber()
            {
                int start = pos;
                SkipDigits();
                if (AtDecimalSeparator())
                {
                    pos += decimalSeparator.Length;
                    SkipDigits();
                }
                if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                {
                    // An 'e' not followed by digits is not an exponent; it is left for the caller.
                    int digits = pos + 1 < text.Length && "+-".IndexOf(text[pos + 1]) >= 0 ? pos + 2 : pos + 1;
                    if (IsDigit(digits))
                    {
                        pos = digits;
                        SkipDigits();
                    }
                }
                return double.Parse(text.Substring(start, pos - start), NumberStyles.Float, culture);
            }

            private static double LookUp(Dictionary<string, double> variables, string name)
            {
                if (variables == null || !variables.TryGetValue(name, out double value))
                    throw new KeyNotFoundException("The variable '" + name + "' used in the formula has no value.");
                return value;
            }

            private bool IsDigit(int index)
            {
                return index < text.Length && text[index] >= '0' && text[index] <= '9';
            }

            private bool AtDecimalSeparator()
            {
                return string.CompareOrdinal(text, pos, decimalSeparator, 0, decimalSeparator.Length) == 0
                    && IsDigit(pos + decimalSeparator.Length);
            }

            private void SkipDigits()
            {
                while (IsDigit(pos))
                    pos++;
            }

            private void SkipWhiteSpace()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
            }

            private bool Accept(string token)
            {
                SkipWhiteSpace();
                if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0)
                    return false;
                pos += token.Length;
                return true;
            }

            // Consumes and returns the first of the tokens found at the current position, or null.
            private string AcceptAny(string[] tokens)
            {
                return Array.Find(tokens, Accept);
            }

            private void Expect(string token)
            {
                if (!Accept(token))
                    throw Error("Expected '" + token + "'");
            }

            private ParseException Error(string message)
            {
                return new ParseException(message + " at position " + pos + " in formula \"" + text + "\".");
            }
        }
    }
}
