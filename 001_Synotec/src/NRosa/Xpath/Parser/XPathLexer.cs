/*
 * Turns expression text into a flat token list in one left-to-right pass. Run skips whitespace,
 * then dispatches on the current character either to a one- or two-character token or to the
 * string, number, variable and name readers, each of which moves _pos past what it read. Every
 * token records the offset where it started. '*' and the operator names are classified by the last
 * token already emitted, so tokens must be appended strictly in text order. Malformed input ends
 * the pass with an XPathSyntaxException.
 */
using System.Globalization;

namespace NRosa.Xpath.Parser
{
    /// <summary>
    /// Splits an XPath 1.0 expression into tokens. Names follow XPath (letters, digits, '_', '-'
    /// and '.', with an optional prefix), so function names such as STEP-COMPLETED or
    /// string-length are single names. A '-' or '.' only continues a name when a name character
    /// follows it, so "$a-$b" and "/data/a-/data/b" still read as subtractions. As XPath requires,
    /// '*', and, or, div and mod are operators only where an operand has just ended.
    /// </summary>
    public class XPathLexer
    {
        private readonly string _text;
        private int _pos;
        /// <summary>
        /// OperatorExpected also reads this list as lookbehind, so it must hold only tokens that
        /// come before _pos.
        /// </summary>
        private readonly List<XPathToken> _tokens = new List<XPathToken>();

        private XPathLexer(string text)
        {
            _text = text;
        }

        /// <summary>
        /// Each call uses a fresh lexer, so no state carries over between calls; null text lexes
        /// like empty text and yields an empty list.
        /// </summary>
        public static List<XPathToken> Lex(string text)
        {
            var lexer = new XPathLexer(text ?? string.Empty);
            lexer.Run();
            return lexer._tokens;
        }

        private void Run()
        {
            while (true)
            {
                while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                {
                    _pos++;
                }

                if (_pos >= _text.Length)
                {
                    return;
                }

                var start = _pos;
                var c = _text[_pos];
                // One character of lookahead, '\0' past the end, so two-character checks such as
                // '<=' or '//' fail on the last character instead of reading beyond it.
                var next = _pos + 1 < _text.Length ? _text[_pos + 1] : '\0';

                switch (c)
                {
                    case '(':
                        Add(XPathTokenType.LParen, start, 1);
                        continue;
                    case ')':
                        Add(XPathTokenType.RParen, start, 1);
                        continue;
                    case '[':
                        Add(XPathTokenType.LBrack, start, 1);
                        continue;
                    case ']':
                        Add(XPathTokenType.RBrack, start, 1);
                        continue;
                    case '@':
                        Add(XPathTokenType.At, start, 1);
                        continue;
                    case ',':
                        Add(XPathTokenType.Comma, start, 1);
                        continue;
                    case '|':
                        Add(XPathTokenType.Union, start, 1);
                        continue;
                    case '+':
                        Add(XPathTokenType.Plus, start, 1);
                        continue;
                    // A '-' only reaches this point when it does not continue a name:
                    // 'string-length' is read whole by ReadNCName, while '$a-$b' gives Var, Minus,
                    // Var.
                    case '-':
                        Add(XPathTokenType.Minus, start, 1);
                        continue;
                    case '=':
                        Add(XPathTokenType.Eq, start, 1);
                        continue;
                    case '!':
                        // A lone '!' has no meaning in XPath, so only '!=' is accepted.
                        if (next != '=')
                        {
                            throw Error("'!' must be followed by '='", start);
                        }
                        Add(XPathTokenType.Neq, start, 2);
                        continue;
                    case '<':
                        if (next == '=')
                            Add(XPathTokenType.Lte, start, 2);
                        else
                            Add(XPathTokenType.Lt, start, 1);
                        continue;
                    case '>':
                        if (next == '=')
                            Add(XPathTokenType.Gte, start, 2);
                        else
                            Add(XPathTokenType.Gt, start, 1);
                        continue;
                    case '/':
                        if (next == '/')
                            Add(XPathTokenType.DblSlash, start, 2);
                        else
                            Add(XPathTokenType.Slash, start, 1);
                        continue;
                    // A single ':' is only valid inside a name, where LexName reads it; reaching
                    // here means either the axis separator '::' or a stray colon.
                    case ':':
                        if (next != ':')
                        {
                            throw Error("unexpected ':'", start);
                        }
                        Add(XPathTokenType.DblColon, start, 2);
                        continue;
                    case '*':
                        Add(OperatorExpected() ? XPathTokenType.Mult : XPathTokenType.Wildcard, start, 1);
                        continue;
                    case '\'':
                    case '"':
                        LexString(c);
                        continue;
                    case '$':
                        // The token's start stays at the '$', but its text is the name alone, e.g.
                        // '$x:y' gives a Var token with text 'x:y'.
                        _pos++;
                        var varName = ReadQName();
                        if (varName == null)
                        {
                            throw Error("'$' must be followed by a variable name", start);
                        }
                        _tokens.Add(new XPathToken(XPathTokenType.Var, varName, start));
                        continue;
                }

                // '.5' is a number, but a '.' followed by anything else is the self or parent
                // abbreviation; a leading '-' is never part of a number and stays a Minus token.
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    LexNumber();
                    continue;
                }

                if (c == '.')
                {
                    if (next == '.')
                        Add(XPathTokenType.DotDot, start, 2);
                    else
                        Add(XPathTokenType.Dot, start, 1);
                    continue;
                }

                if (IsNameStart(c))
                {
                    LexName();
                    continue;
                }

                throw Error("unexpected character '" + c + "'", start);
            }
        }

        private void LexString(char quote)
        {
            var start = _pos;
            // There is no escape: the literal ends at the next matching quote, so only the other
            // quote kind can appear inside, as in "it's".
            var end = _text.IndexOf(quote, _pos + 1);
            if (end < 0)
            {
                throw Error("unterminated string literal", start);
            }

            _tokens.Add(new XPathToken(XPathTokenType.Str, _text.Substring(start + 1, end - start - 1), start));
            _pos = end + 1;
        }

        /// <summary>
        /// Reads digits, at most one '.', then more digits; '1.2.3' yields 1.2 here and 0.3 on the
        /// next pass through Run, since the remaining '.3' again starts a number.
        /// </summary>
        private void LexNumber()
        {
            var start = _pos;
            while (_pos < _text.Length && char.IsDigit(_text[_pos]))
            {
                _pos++;
            }

            if (_pos < _text.Length && _text[_pos] == '.')
            {
                _pos++;
                while (_pos < _text.Length && char.IsDigit(_text[_pos]))
                {
                    _pos++;
                }
            }

            var text = _text.Substring(start, _pos - start);
            // The invariant culture keeps '.' as the decimal point whatever the current culture;
            // the digits-only scan means the parse never sees a sign or exponent.
            _tokens.Add(new XPathToken(XPathTokenType.Num, text, start)
            {
                Number = double.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)
            });
        }

        private void LexName()
        {
            var start = _pos;

            // prefix:* is a name test for any element of that prefix
            var ncName = ReadNCName();
            // 'h:*' yields one NsWildcard token whose text is just 'h'.
            if (_pos + 1 < _text.Length && _text[_pos] == ':' && _text[_pos + 1] == '*')
            {
                _pos += 2;
                _tokens.Add(new XPathToken(XPathTokenType.NsWildcard, ncName, start));
                return;
            }

            var name = ncName;
            // The colon joins only when a name starts right after it, so 'child::x' stays QName
            // 'child', DblColon, QName 'x'.
            if (_pos + 1 < _text.Length && _text[_pos] == ':' && IsNameStart(_text[_pos + 1]))
            {
                _pos++;
                name = ncName + ":" + ReadNCName();
            }

            // In 'div div 2' the first 'div' opens the expression and stays a QName, while the
            // second follows that QName and becomes the Div operator; a prefixed name such as
            // 'x:and' never matches.
            if (OperatorExpected())
            {
                switch (name)
                {
                    case "and":
                        _tokens.Add(new XPathToken(XPathTokenType.And, null, start));
                        return;
                    case "or":
                        _tokens.Add(new XPathToken(XPathTokenType.Or, null, start));
                        return;
                    case "div":
                        _tokens.Add(new XPathToken(XPathTokenType.Div, null, start));
                        return;
                    case "mod":
                        _tokens.Add(new XPathToken(XPathTokenType.Mod, null, start));
                        return;
                }
            }

            _tokens.Add(new XPathToken(XPathTokenType.QName, name, start));
        }

        /// <summary>
        /// Reads a name with an optional prefix at the current position, or returns null when no
        /// name starts there.
        /// </summary>
        private string ReadQName()
        {
            if (_pos >= _text.Length || !IsNameStart(_text[_pos]))
            {
                return null;
            }

            var name = ReadNCName();
            if (_pos + 1 < _text.Length && _text[_pos] == ':' && IsNameStart(_text[_pos + 1]))
            {
                _pos++;
                name = name + ":" + ReadNCName();
            }

            return name;
        }

        /// <summary>
        /// The first character is taken unchecked, so callers must already have seen IsNameStart
        /// there. In 'a--b' the first '-' is followed by another '-', so the name stops at 'a' and
        /// two Minus tokens follow.
        /// </summary>
        private string ReadNCName()
        {
            var start = _pos;
            _pos++;
            while (_pos < _text.Length)
            {
                var c = _text[_pos];
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    _pos++;
                }
                else if ((c == '-' || c == '.') && _pos + 1 < _text.Length && IsNameChar(_text[_pos + 1]))
                {
                    _pos++;
                }
                else
                {
                    break;
                }
            }

            return _text.Substring(start, _pos - start);
        }

        /// <summary>
        /// XPath 1.0 rule (section 3.7): after a token that ends an operand, '*' and the names
        /// and, or, div, mod are operators.
        /// </summary>
        private bool OperatorExpected()
        {
            // With nothing before it, '*' is a wildcard and 'and' is a name.
            if (_tokens.Count == 0)
            {
                return false;
            }

            // Any other previous token, such as an operator, '(', '/', ',', '@' or '::', means an
            // operand is still expected.
            switch (_tokens[_tokens.Count - 1].Type)
            {
                case XPathTokenType.RParen:
                case XPathTokenType.RBrack:
                case XPathTokenType.Dot:
                case XPathTokenType.DotDot:
                case XPathTokenType.Wildcard:
                case XPathTokenType.NsWildcard:
                case XPathTokenType.QName:
                case XPathTokenType.Str:
                case XPathTokenType.Num:
                case XPathTokenType.Var:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsNameStart(char c)
        {
            // Digits are left out so that a leading digit always starts a number; IsNameChar adds
            // them for the character after a '-' or '.' inside a name.
            return char.IsLetter(c) || c == '_';
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }

        /// <summary>
        /// Callers pass start equal to _pos, so setting _pos to start plus length steps over the
        /// one- or two-character token.
        /// </summary>
        private void Add(XPathTokenType type, int start, int length)
        {
            _tokens.Add(new XPathToken(type, null, start));
            _pos = start + length;
        }

        /// <summary>
        /// Callers throw the returned exception; the message shows the whole text and a 1-based
        /// position, so an error at offset 0 reports position 1.
        /// </summary>
        private XPathSyntaxException Error(string what, int position)
        {
            return new XPathSyntaxException("Invalid expression '" + _text + "': " + what + " at position " + (position + 1));
        }
    }
}
