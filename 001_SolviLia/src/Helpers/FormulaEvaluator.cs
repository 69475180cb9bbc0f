/*
 * Turns a text formula into a number for one value of v. Tokenize splits the string into number,
 * identifier and single-character tokens. A chain of recursive parsers (ParseExpr → ParseTerm →
 * ParsePower → ParseUnary → ParseAtom) then walks that list, sharing one position index passed by
 * ref and computing the value as it goes instead of building a tree. Evaluate and Validate both
 * run this pipeline and require that every token was consumed. They catch any exception and turn
 * it into null or a short message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolviLia.Helpers
{
    /// <summary>
    /// Recursive descent evaluator for math expressions over a single variable <c>v</c>.
    ///
    /// Grammar (standard precedence):
    /// <code>
    ///   Expr   = Term   (('+' | '-') Term  )*
    ///   Term   = Power  (('*' | '/') Power )*
    ///   Power  = Unary  ('^' Power)?      // right-assoc
    ///   Unary  = ('-' | '+')? Atom
    ///   Atom   = Number
    ///          | 'v' | 'pi' | 'e'
    ///          | Ident '(' Expr (',' Expr)? ')'   // function call
    ///          | '(' Expr ')'
    /// </code>
    /// Supported functions: abs, sqrt, log, log10, log2, exp, sin, cos, tan,
    /// asin, acos, atan, round, floor, ceil, pow(a,b). Constants: e, pi.
    /// v is the raw value read from the pin — the formula maps it onto
    /// a physical quantity (°C, bar, RPM, …).
    ///
    /// Example: <c>v * 3.3 * 500 / (3.3 - v * 0.0049)</c>.
    /// </summary>
    internal static class FormulaEvaluator
    {
        /// <summary>Evaluates the expression with <c>v</c> bound. Returns null on any error (malformed expression or for INF/NaN).</summary>
        public static double? Evaluate(string? expression, double v)
        {
            // Null, empty or all-whitespace input gives null before any parsing, the same result
            // as a malformed formula.
            if (string.IsNullOrWhiteSpace(expression)) return null;
            try
            {
                var tokens = Tokenize(expression);
                int pos = 0;
                double r = ParseExpr(tokens, ref pos, v);
                // A parse can succeed on a prefix and stop early, e.g. "v 2" returns after "v"
                // with one token left; this check turns such leftovers into an error.
                if (pos != tokens.Count)
                    throw new FormatException($"Unexpected token: '{tokens[pos]}'");
                // Division by zero does not throw for doubles but yields Infinity, so "1/(v-v)"
                // ends up here and is reported as null.
                return !double.IsNaN(r) && !double.IsInfinity(r) ? r : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Validates the expression and returns (true, "") if valid, or (false, short human-readable error) otherwise.
        /// </summary>
        public static (bool ok, string error) Validate(string? expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return (false, "");
            try
            {
                var tokens = Tokenize(expression);
                int pos = 0;
                // The formula is probed with v = 2.5 only, so one undefined at that point, e.g.
                // "sqrt(2 - v)", is reported invalid even if it works for other values.
                double r = ParseExpr(tokens, ref pos, 2.5);
                if (pos != tokens.Count)
                    throw new FormatException($"Unexpected token: '{tokens[pos]}'");
                if (double.IsNaN(r))       throw new ArithmeticException("Expression evaluates to NaN");
                if (double.IsInfinity(r))  throw new ArithmeticException("Expression evaluates to infinity");
                return (true, "");
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // Messages longer than 80 characters are cut to their first 80 characters plus an
                // ellipsis.
                return (false, msg.Length > 80 ? msg[..80] + "…" : msg);
            }
        }

        private static List<string> Tokenize(string expr)
        {
            var toks = new List<string>();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // Number — integer, decimal, or scientific (e.g. "1.23E-4").
                if (char.IsDigit(c) || (c == '.' && i + 1 < expr.Length && char.IsDigit(expr[i + 1])))
                {
                    // Digits and dots are taken greedily, so "1.2.3" becomes a single token that
                    // later fails to parse as a number.
                    int start = i;
                    while (i < expr.Length && (char.IsDigit(expr[i]) || expr[i] == '.')) i++;
                    if (i < expr.Length && (expr[i] == 'e' || expr[i] == 'E'))
                    {
                        // Any e/E right after the digits is taken as an exponent marker, so "2e"
                        // with no digits forms the token "2e", which ParseAtom then rejects.
                        i++;                                // consume e/E
                        if (i < expr.Length && (expr[i] == '+' || expr[i] == '-')) i++;
                        while (i < expr.Length && char.IsDigit(expr[i])) i++;
                    }
                    // Identifiers are never split, so "2v" yields "2" and "v" as two tokens,
                    // leaving "v" unconsumed and making the whole formula an error.
                    toks.Add(expr[start..i]);
                    continue;
                }

                // Identifier — letters, digits, underscore; starts with a letter or underscore.
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < expr.Length && (char.IsLetterOrDigit(expr[i]) || expr[i] == '_')) i++;
                    toks.Add(expr[start..i]);
                    continue;
                }

                // Single-char punctuation
                toks.Add(c.ToString());
                // Any other character, including unsupported ones like '%', becomes its own token
                // and is rejected later by the parser.
                i++;
            }
            return toks;
        }

        // --- Parser --------------------------------------------------------------

        private static double ParseExpr(List<string> t, ref int pos, double v)
        {
            // The loop folds left to right, giving left associativity: "8 - 3 - 2" is (8 - 3) - 2
            // = 3.
            double left = ParseTerm(t, ref pos, v);
            while (pos < t.Count && (t[pos] == "+" || t[pos] == "-"))
            {
                bool add = t[pos++] == "+";
                double right = ParseTerm(t, ref pos, v);
                left = add ? left + right : left - right;
            }
            return left;
        }

        private static double ParseTerm(List<string> t, ref int pos, double v)
        {
            double left = ParsePower(t, ref pos, v);
            while (pos < t.Count && (t[pos] == "*" || t[pos] == "/"))
            {
                bool mul = t[pos++] == "*";
                double right = ParsePower(t, ref pos, v);
                // Division by zero here gives Infinity or NaN instead of throwing; Evaluate and
                // Validate catch it at the end.
                left = mul ? left * right : left / right;
            }
            return left;
        }

        private static double ParsePower(List<string> t, ref int pos, double v)
        {
            // Unary minus is parsed before '^', so "-2^2" is (-2)^2 = 4, while "2^-1" works
            // because the exponent goes through ParseUnary and gives 0.5.
            double atom = ParseUnary(t, ref pos, v);
            if (pos < t.Count && t[pos] == "^")
            {
                pos++;                                       // consume ^
                // Recursing on the right makes "2^3^2" evaluate as 2^(3^2) = 512.
                double exp = ParsePower(t, ref pos, v);      // right-assoc
                atom = Math.Pow(atom, exp);
            }
            return atom;
        }

        private static double ParseUnary(List<string> t, ref int pos, double v)
        {
            // Signs nest through recursion: "--3" is 3 and "-+3" is -3.
            if (pos < t.Count && t[pos] == "-") { pos++; return -ParseUnary(t, ref pos, v); }
            if (pos < t.Count && t[pos] == "+") { pos++; return  ParseUnary(t, ref pos, v); }
            return ParseAtom(t, ref pos, v);
        }

        private static double ParseAtom(List<string> t, ref int pos, double v)
        {
            if (pos >= t.Count) throw new FormatException("Unexpected end of expression");
            string tok = t[pos];

            // Number literal
            if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
            {
                // Numbers are parsed with the invariant culture, so the decimal separator is
                // always '.'; a ',' is a separate token used only between function arguments.
                pos++;
                return num;
            }

            // Variable
            if (tok == "v") { pos++; return v; }
            // "v" is case-sensitive, while pi is accepted only as "pi" or "PI".
            if (tok is "pi" or "PI") { pos++; return Math.PI; }

            // Parenthesised sub-expression
            if (tok == "(")
            {
                pos++;
                double inner = ParseExpr(t, ref pos, v);
                if (pos >= t.Count || t[pos] != ")") throw new FormatException("Missing closing ')'");
                pos++;
                return inner;
            }

            // Function: identifier followed by '('
            if (pos + 1 < t.Count && t[pos + 1] == "(")
            {
                // Function names are lowercased, so "SQRT(4)" and "sqrt(4)" both give 2.
                string fn = tok.ToLowerInvariant();
                pos += 2;                                    // consume fn name + '('
                double a = ParseExpr(t, ref pos, v);
                // A second argument is parsed for every function, but only log and pow use it;
                // e.g. "log(8, 2)" gives 3, and "abs(-1, 5)" silently ignores the 5.
                double? b = null;
                if (pos < t.Count && t[pos] == ",")
                {
                    pos++;
                    b = ParseExpr(t, ref pos, v);
                }
                if (pos >= t.Count || t[pos] != ")") throw new FormatException($"Missing ')' after '{tok}(…'");
                pos++;                                       // consume )
                // Math.Round uses banker's rounding by default, so "round(2.5)" gives 2 and
                // "round(3.5)" gives 4.
                return fn switch
                {
                    "abs"   => Math.Abs(a),
                    "sqrt"  => Math.Sqrt(a),
                    "log"   => b == null ? Math.Log(a) : Math.Log(a, b.Value),
                    "log10" => Math.Log10(a),
                    "log2"  => Math.Log2(a),
                    "exp"   => Math.Exp(a),
                    "sin"   => Math.Sin(a),
                    "cos"   => Math.Cos(a),
                    "tan"   => Math.Tan(a),
                    "asin"  => Math.Asin(a),
                    "acos"  => Math.Acos(a),
                    "atan"  => Math.Atan(a),
                    "round" => Math.Round(a),
                    "floor" => Math.Floor(a),
                    "ceil"  => Math.Ceiling(a),
                    "pow"   => b != null ? Math.Pow(a, b.Value) : throw new FormatException("pow() requires two arguments"),
                    _       => throw new FormatException($"Unknown function '{tok}'"),
                };
            }

            // Constant
            if (tok == "e") { pos++; return Math.E; }

            // Reached for any identifier that is not v, pi, PI or e and is not followed by '(',
            // and for stray punctuation such as ')' or '*'.
            throw new FormatException($"Unexpected token '{tok}'");
        }
    }
}
