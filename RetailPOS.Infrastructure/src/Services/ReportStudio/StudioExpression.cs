/*
 * Compiles a small formula language into a tree of closures and runs that tree against a
 * caller-supplied lookup from field name to value. Tokenize turns the text into tokens, and Parser
 * reads them by recursive descent. The levels, from loosest to tightest binding, are or, and, not,
 * comparison, additive, multiplicative, unary and primary; each level returns a delegate that
 * captures its operand delegates. Parse also collects every bracketed field name, so the text is
 * never re-read when the formula is evaluated. Num, Truthy, Str and Compare supply the loose
 * typing: arithmetic on values that don't convert to a number gives null instead of throwing.
 */
namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal sealed class StudioExpression
{
    /// <summary>
    /// Root of the compiled tree; evaluating it calls the supplied lookup each time a [field] node
    /// is reached.
    /// </summary>
    private readonly Func<Func<string, object?>, object?> _eval;

    private StudioExpression(Func<Func<string, object?>, object?> eval,
        IReadOnlyCollection<string> fields)
    {
        _eval = eval;
        // Distinct field names compared without regard to case, known once parsing ends, so a
        // caller can see which fields to supply before evaluating.
        Fields = fields;
    }

    public IReadOnlyCollection<string> Fields { get; }

    /// <summary>
    /// Can be called repeatedly with different lookups, for example once per row. Branches skipped
    /// by and, or or iif never call the lookup.
    /// </summary>
    public object? Evaluate(Func<string, object?> field) => _eval(field);

    public static StudioExpression Parse(string text)
    {
        // Null is treated as empty text. Empty text gives only the End token, so Primary throws
        // "The formula ends too early."
        var parser = new Parser(Tokenize(text ?? string.Empty));
        var node = parser.ParseExpression();
        // A complete expression followed by leftovers is rejected: "1 2" parses 1 and then stops
        // at the Number token 2.
        if (!parser.AtEnd)
            throw new FormatException("Unexpected '" + parser.Peek.Text + "' in the formula.");
        return new StudioExpression(node, parser.Fields);
    }

    /// <summary>
    /// Strings parse with NumberStyles.Any in the invariant culture, so "1,234.5" becomes 1234.5.
    /// DateTime and other types give null. The cast from double throws OverflowException for NaN,
    /// infinity or values outside the decimal range.
    /// </summary>
    public static decimal? Num(object? v) => v switch
    {
        null => null,
        decimal d => d,
        int i => i,
        long l => l,
        double f => (decimal)f,
        bool b => b ? 1m : 0m,
        string s when decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var n) => n,
        _ => null
    };

    /// <summary>
    /// Any non-empty string is true, including "0" and "false". Other values are true only when
    /// they convert to a non-zero number, so a DateTime is false.
    /// </summary>
    public static bool Truthy(object? v) => v switch
    {
        null => false,
        bool b => b,
        string s => s.Length > 0,
        _ => Num(v) is { } n && n != 0m
    };

    /// <summary>
    /// A DateTime is written as its date only, so the time of day is dropped. A decimal keeps its
    /// scale, so 1.50m becomes "1.50". A bool is not IFormattable and falls through to "True" or
    /// "False".
    /// </summary>
    public static string Str(object? v) => v switch
    {
        null => string.Empty,
        DateTime d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty
    };

    /// <summary>
    /// Null sorts before every other value, and two nulls are equal.
    /// </summary>
    public static int Compare(object? a, object? b)
    {
        if (a is null && b is null) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
        // Two non-string values that both convert to numbers, such as an int and a bool, compare
        // as numbers.
        if (Num(a) is { } na && Num(b) is { } nb && !(a is string) && !(b is string))
            return na.CompareTo(nb);
        // Strings that convert to numbers also compare as numbers, so "10" is greater than "9",
        // where text order would put it first.
        if (Num(a) is { } x && Num(b) is { } y)
            return x.CompareTo(y);
        // Everything else, including a DateTime against a number, compares as text using the
        // current culture and ignoring case.
        return string.Compare(Str(a), Str(b), StringComparison.CurrentCultureIgnoreCase);
    }

    private sealed record Token(T Type, string Text);

    private enum T { Number, String, Field, Ident, Op, LParen, RParen, Comma, End }

    /// <summary>
    /// Produces a flat list that always ends with a single End token.
    /// </summary>
    private static List<Token> Tokenize(string s)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // A number starts with a digit, or with a dot followed by a digit. The scan takes
            // every later digit and dot, so "1.2.3" becomes one token that Primary then rejects.
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                tokens.Add(new Token(T.Number, s[start..i])); continue;
            }
            // Either quote mark opens a string, and there is no escape. The string ends at the
            // next matching quote, so the other kind can appear inside: "it's".
            if (c is '"' or '\'')
            {
                var sb = new System.Text.StringBuilder();
                i++;
                while (i < s.Length && s[i] != c) sb.Append(s[i++]);
                if (i >= s.Length) throw new FormatException("A text value is missing its closing quote.");
                i++;
                tokens.Add(new Token(T.String, sb.ToString())); continue;
            }
            if (c == '[')
            {
                // A field name is everything up to the first ']', trimmed, so names may contain
                // spaces and other symbols but not ']'.
                int end = s.IndexOf(']', i);
                if (end < 0) throw new FormatException("A [field] is missing its closing ].");
                tokens.Add(new Token(T.Field, s[(i + 1)..end].Trim()));
                i = end + 1;
                continue;
            }
            // Words become Ident tokens. The parser treats them as keywords (and, or, not, true,
            // false, null) or as function names.
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                tokens.Add(new Token(T.Ident, s[start..i])); continue;
            }
            if (c == '(') { tokens.Add(new Token(T.LParen, "(")); i++; continue; }
            if (c == ')') { tokens.Add(new Token(T.RParen, ")")); i++; continue; }
            if (c == ',') { tokens.Add(new Token(T.Comma, ",")); i++; continue; }

            // Two-character operators are matched first, so "<=" is not split into "<" and "=".
            string two = i + 1 < s.Length ? s.Substring(i, 2) : string.Empty;
            if (two is "<=" or "<>" or ">=" or "!=" or "==" or "&&" or "||")
            {
                tokens.Add(new Token(T.Op, two)); i += 2; continue;
            }
            if ("+-*/%<>=&!".Contains(c))
            {
                tokens.Add(new Token(T.Op, c.ToString())); i++; continue;
            }
            throw new FormatException($"'{c}' can't be used in a formula.");
        }
        // The End sentinel lets Peek run at the end of input without a bounds check.
        tokens.Add(new Token(T.End, string.Empty));
        return tokens;
    }

    private delegate object? Node(Func<string, object?> field);

    private sealed class Parser
    {
        private readonly List<Token> _t;
        private int _p;
        public readonly HashSet<string> Fields =
            new(StringComparer.OrdinalIgnoreCase);

        public Parser(List<Token> tokens) => _t = tokens;

        public Token Peek => _t[_p];
        public bool AtEnd => Peek.Type == T.End;
        private Token Next() => _t[_p++];

        /// <summary>
        /// Symbols must match exactly, while word operators are lower-cased first, so "AND" and
        /// "And" both work.
        /// </summary>
        private bool IsOp(params string[] ops) =>
            Peek.Type == T.Op && ops.Contains(Peek.Text) ||
            Peek.Type == T.Ident && ops.Contains(Peek.Text.ToLowerInvariant());

        public Func<Func<string, object?>, object?> ParseExpression()
        {
            var n = Or();
            return f => n(f);
        }

        /// <summary>
        /// The loosest level, left-associative. The || short-circuits, and the result is always a
        /// bool.
        /// </summary>
        private Node Or()
        {
            var left = And();
            while (IsOp("or", "||"))
            {
                Next();
                // The current left node is copied into l before left is replaced. Otherwise the
                // new lambda would capture the variable itself and call itself without end.
                var l = left; var r = And();
                left = f => Truthy(l(f)) || Truthy(r(f));
            }
            return left;
        }

        private Node And()
        {
            var left = Not();
            while (IsOp("and", "&&"))
            {
                Next();
                var l = left; var r = Not();
                left = f => Truthy(l(f)) && Truthy(r(f));
            }
            return left;
        }

        /// <summary>
        /// Not binds looser than comparison, so "not [a] = 1" means not ([a] = 1). The recursion
        /// allows "not not x".
        /// </summary>
        private Node Not()
        {
            if (IsOp("not", "!"))
            {
                Next();
                var inner = Not();
                return f => !Truthy(inner(f));
            }
            return Comparison();
        }

        /// <summary>
        /// Only one comparison is read, so "1 &lt; 2 &lt; 3" leaves "&lt;" unconsumed and Parse
        /// rejects it.
        /// </summary>
        private Node Comparison()
        {
            var left = Additive();
            if (IsOp("=", "==", "<>", "!=", "<", "<=", ">", ">="))
            {
                string op = Next().Text;
                var l = left; var r = Additive();
                return op switch
                {
                    "=" or "==" => f => Compare(l(f), r(f)) == 0,
                    "<>" or "!=" => f => Compare(l(f), r(f)) != 0,
                    "<" => f => Compare(l(f), r(f)) < 0,
                    "<=" => f => Compare(l(f), r(f)) <= 0,
                    ">" => f => Compare(l(f), r(f)) > 0,
                    _ => f => Compare(l(f), r(f)) >= 0
                };
            }
            return left;
        }

        /// <summary>
        /// The &amp; operator always joins text and has the same precedence as + and -, so 1 + 2
        /// &amp; "x" evaluates to "3x".
        /// </summary>
        private Node Additive()
        {
            var left = Multiplicative();
            while (IsOp("+", "-", "&"))
            {
                string op = Next().Text;
                var l = left; var r = Multiplicative();
                left = op switch
                {
                    "&" => f => Str(l(f)) + Str(r(f)),
                    "+" => f => add(l(f), r(f)),
                    _ => f => sub(l(f), r(f))
                };
            }
            return left;

            static object? add(object? a, object? b)
            {
                // Text on either side means concatenation, so "5" + 1 gives "51" even though "5"
                // converts to a number. A DateTime plus a number adds days, but a number plus a
                // DateTime gives null.
                if (a is string || b is string) return Str(a) + Str(b);
                if (a is DateTime d && Num(b) is { } dd) return d.AddDays((double)dd);
                return Num(a) is { } x && Num(b) is { } y ? x + y : null;
            }

            static object? sub(object? a, object? b)
            {
                // Date minus date gives fractional days: two times 36 hours apart give 1.5.
                if (a is DateTime da && b is DateTime db) return (decimal)(da - db).TotalDays;
                if (a is DateTime dt && Num(b) is { } dd) return dt.AddDays(-(double)dd);
                return Num(a) is { } x && Num(b) is { } y ? x - y : null;
            }
        }

        private Node Multiplicative()
        {
            var left = Unary();
            // Division and remainder by zero give null instead of throwing.
            while (IsOp("*", "/", "%"))
            {
                string op = Next().Text;
                var l = left; var r = Unary();
                left = op switch
                {
                    "*" => f => Num(l(f)) is { } x && Num(r(f)) is { } y ? x * y : null,
                    "/" => f => Num(l(f)) is { } x && Num(r(f)) is { } y && y != 0 ? x / y : null,
                    _ => f => Num(l(f)) is { } x && Num(r(f)) is { } y && y != 0 ? x % y : null
                };
            }
            return left;
        }

        /// <summary>
        /// Unary minus binds tighter than *, so -2*3 is (-2)*3. Unary plus is dropped and does not
        /// convert its operand.
        /// </summary>
        private Node Unary()
        {
            if (IsOp("-"))
            {
                Next();
                var inner = Unary();
                return f => Num(inner(f)) is { } x ? -x : null;
            }
            if (IsOp("+")) { Next(); return Unary(); }
            return Primary();
        }

        private Node Primary()
        {
            // The token is consumed before the switch, so error messages can quote it.
            var t = Next();
            switch (t.Type)
            {
                case T.Number:
                    // The literal is parsed once at parse time. NumberStyles.Number rejects tokens
                    // such as "1.2.3".
                    if (!decimal.TryParse(t.Text, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var n))
                        throw new FormatException("'" + t.Text + "' is not a number.");
                    return _ => n;
                case T.String:
                {
                    string s = t.Text;
                    return _ => s;
                }
                case T.Field:
                {
                    string key = t.Text;
                    // "[ ]" trims to an empty name and is rejected here.
                    if (key.Length == 0) throw new FormatException("An empty [] field.");
                    Fields.Add(key);
                    return f => f(key);
                }
                case T.LParen:
                {
                    // Parentheses restart at the loosest level, so any expression can be nested.
                    var inner = Or();
                    Expect(T.RParen, ")");
                    return inner;
                }
                case T.Ident:
                {
                    // The literals true, false and null are matched without regard to case. Any
                    // other word must be followed by '(' and is read as a function call.
                    string name = t.Text.ToLowerInvariant();
                    if (name == "true") return _ => true;
                    if (name == "false") return _ => false;
                    if (name == "null") return _ => null;

                    if (Peek.Type != T.LParen)
                        throw new FormatException("Unknown word '" + t.Text + "' - put field names in [brackets].");
                    Next();
                    var args = new List<Node>();
                    // An empty argument list is allowed, as in today().
                    if (Peek.Type != T.RParen)
                    {
                        args.Add(Or());
                        while (Peek.Type == T.Comma) { Next(); args.Add(Or()); }
                    }
                    Expect(T.RParen, ")");
                    return Function(name, args);
                }
                default:
                    throw new FormatException(t.Type == T.End
                        ? "The formula ends too early."
                        : "Unexpected '" + t.Text + "' in the formula.");
            }
        }

        private void Expect(T type, string text)
        {
            if (Peek.Type != type) throw new FormatException("'" + text + "' expected.");
            Next();
        }

        /// <summary>
        /// Names and argument counts are checked here at parse time, so a bad call fails in Parse,
        /// not in Evaluate.
        /// </summary>
        private static Node Function(string name, List<Node> a)
        {
            void Need(int min, int max)
            {
                if (a.Count < min || a.Count > max)
                    throw new FormatException(name + "() takes " +
                        (min == max ? min.ToString() : min + "-" + max) + " value(s).");
            }

            decimal? First(Func<string, object?> f) => Num(a[0](f));

            switch (name)
            {
                case "abs": Need(1, 1); return f => First(f) is { } x ? Math.Abs(x) : null;
                case "round": Need(1, 2);
                    // Decimals default to 0 and are clamped to 0..10. Midpoints round away from
                    // zero, so round(2.5) is 3 and round(-2.5) is -3.
                    return f => First(f) is { } x
                        ? Math.Round(x, a.Count > 1
                            ? (int)Math.Clamp(Num(a[1](f)) ?? 0, 0, 10)
                            : 0, MidpointRounding.AwayFromZero)
                        : null;
                case "floor": Need(1, 1); return f => First(f) is { } x ? Math.Floor(x) : null;
                case "ceiling": Need(1, 1); return f => First(f) is { } x ? Math.Ceiling(x) : null;
                case "min": Need(1, 20);
                    // Null arguments are dropped and the rest are ordered with Compare. If every
                    // argument is null the result is null.
                    return f => a.Select(n => n(f)).Where(v => v != null)
                        .OrderBy(v => v, Comparer<object?>.Create(Compare)).FirstOrDefault();
                case "max": Need(1, 20);
                    return f => a.Select(n => n(f)).Where(v => v != null)
                        .OrderByDescending(v => v, Comparer<object?>.Create(Compare)).FirstOrDefault();
                case "iif": case "if": Need(2, 3);
                    // Only the chosen branch is evaluated. With two arguments, a false condition
                    // gives null.
                    return f => Truthy(a[0](f)) ? a[1](f) : (a.Count > 2 ? a[2](f) : null);
                case "coalesce": case "isnull": Need(1, 20);
                    // Both null and empty strings are skipped. If every argument is skipped the
                    // result is null.
                    return f => a.Select(n => n(f)).FirstOrDefault(
                        v => v != null && !(v is string s && s.Length == 0));
                case "div": Need(2, 2);
                    return f => Num(a[0](f)) is { } x && Num(a[1](f)) is { } y && y != 0 ? x / y : null;
                case "pct": Need(2, 2);
                    // The percentage is rounded to 4 places: pct(1, 3) gives 33.3333.
                    return f => Num(a[0](f)) is { } x && Num(a[1](f)) is { } y && y != 0
                        ? Math.Round(x * 100 / y, 4) : null;
                // Length of the text form, so the number 1.50 gives 4.
                case "len": Need(1, 1); return f => (decimal)Str(a[0](f)).Length;
                case "upper": Need(1, 1); return f => Str(a[0](f)).ToUpperInvariant();
                case "lower": Need(1, 1); return f => Str(a[0](f)).ToLowerInvariant();
                case "trim": Need(1, 1); return f => Str(a[0](f)).Trim();
                case "left": Need(2, 2);
                    // The count is clamped to the string length and a null count counts as 0, so
                    // left("abc", 5) gives "abc".
                    return f => Str(a[0](f)) is { } s
                        ? s[..(int)Math.Clamp(Num(a[1](f)) ?? 0, 0, s.Length)]
                        : null;
                case "right": Need(2, 2);
                    return f => Str(a[0](f)) is { } s
                        ? s[^(int)Math.Clamp(Num(a[1](f)) ?? 0, 0, s.Length)..]
                        : null;
                case "concat": Need(1, 20); return f => string.Concat(a.Select(n => Str(n(f))));
                case "contains": Need(2, 2);
                    // An empty second argument is contained in any text, so the result is true.
                    return f => Str(a[0](f)).Contains(Str(a[1](f)), StringComparison.CurrentCultureIgnoreCase);
                case "startswith": Need(2, 2);
                    return f => Str(a[0](f)).StartsWith(Str(a[1](f)), StringComparison.CurrentCultureIgnoreCase);
                // Only DateTime values give a result, and it is a boxed int, not a decimal. Text
                // holding a date gives null.
                case "year": Need(1, 1); return f => a[0](f) is DateTime d ? d.Year : null;
                case "month": Need(1, 1); return f => a[0](f) is DateTime d ? d.Month : null;
                case "day": Need(1, 1); return f => a[0](f) is DateTime d ? d.Day : null;
                case "days": Need(2, 2);
                    // Result is the second date minus the first, counting calendar days with times
                    // ignored.
                    return f => a[0](f) is DateTime d1 && a[1](f) is DateTime d2
                        ? (decimal)(d2.Date - d1.Date).TotalDays : null;
                case "adddays": Need(2, 2);
                    return f => a[0](f) is DateTime d && Num(a[1](f)) is { } n
                        ? d.AddDays((double)n) : null;
                // The clock is read on every evaluation, not at parse time.
                case "today": Need(0, 0); return _ => DateTime.Today;
                case "now": Need(0, 0); return _ => DateTime.Now;
                case "text": Need(1, 1); return f => Str(a[0](f));
                case "number": Need(1, 1); return f => Num(a[0](f));
            }
            throw new FormatException("Unknown function " + name + "().");
        }
    }
}
