/*
 * Turns an XPath string into an expression tree by recursive descent over the token list from
 * XPathLexer. Each precedence level (or, and, equality, relational, additive, multiplicative,
 * unary, union) has its own method. Each one parses its operands with the next tighter level and
 * loops on its own operators, so operators of one level group to the left. All methods share one
 * cursor, _index, into _tokens. Only Next and Accept move it forward, and Peek and PeekType look
 * ahead without moving it. Parse rejects empty input and any tokens left after the top-level
 * expression. Error builds every syntax message and places it at the token under the cursor.
 */
using NRosa.Xpath.Expr;

namespace NRosa.Xpath.Parser
{
    /// <summary>
    /// Recursive-descent parser for XPath 1.0 expressions (grammar of the XPath 1.0
    /// recommendation, section 3). Calls become XPathFuncExpr (current() becomes a path from the
    /// current node), literals XPathStringLiteral and XPathNumericLiteral, $name
    /// XPathVariableReference, paths XPathPathExpr, and operators the XPathOpExpr subclasses.
    /// </summary>
    public class XPathParser
    {
        private readonly string _text;
        private readonly List<XPathToken> _tokens;
        /// <summary>
        /// Index of the next unread token; when it equals _tokens.Count, all input is consumed.
        /// </summary>
        private int _index;

        private XPathParser(string text)
        {
            // A null text is lexed and quoted in messages as an empty string.
            _text = text ?? string.Empty;
            _tokens = XPathLexer.Lex(_text);
        }

        /// <summary>
        /// Parses a whole expression; throws XPathSyntaxException when it is not well formed.
        /// </summary>
        public static XPathExpression Parse(string text)
        {
            var parser = new XPathParser(text);
            // Checked first so an empty formula gets its own message instead of the generic
            // "expected at the end" from ParsePathExpr.
            if (parser._tokens.Count == 0)
            {
                throw new XPathSyntaxException("Invalid expression '" + parser._text + "': the expression is empty");
            }

            var expr = parser.ParseOr();
            // Each level stops at the first token it cannot use, so for "1 2" ParseOr returns 1
            // and leaves 2 unread. Such leftovers are rejected here.
            if (parser._index < parser._tokens.Count)
            {
                throw parser.Error("unexpected " + parser.Describe(parser.Peek()));
            }

            return expr;
        }

        private XPathExpression ParseOr()
        {
            var left = ParseAnd();
            // Builds a left-deep tree: "a or b or c" becomes OR(OR(a, b), c).
            while (Accept(XPathTokenType.Or))
            {
                left = new XPathBoolExpr(XPathBoolExpr.OR, left, ParseAnd());
            }

            return left;
        }

        private XPathExpression ParseAnd()
        {
            var left = ParseEquality();
            while (Accept(XPathTokenType.And))
            {
                left = new XPathBoolExpr(XPathBoolExpr.AND, left, ParseEquality());
            }

            return left;
        }

        private XPathExpression ParseEquality()
        {
            var left = ParseRelational();
            while (true)
            {
                if (Accept(XPathTokenType.Eq))
                    left = new XPathEqExpr(XPathEqExpr.EQ, left, ParseRelational());
                else if (Accept(XPathTokenType.Neq))
                    left = new XPathEqExpr(XPathEqExpr.NEQ, left, ParseRelational());
                else
                    return left;
            }
        }

        private XPathExpression ParseRelational()
        {
            var left = ParseAdditive();
            while (true)
            {
                if (Accept(XPathTokenType.Lt))
                    left = new XPathCmpExpr(XPathCmpExpr.LT, left, ParseAdditive());
                else if (Accept(XPathTokenType.Gt))
                    left = new XPathCmpExpr(XPathCmpExpr.GT, left, ParseAdditive());
                else if (Accept(XPathTokenType.Lte))
                    left = new XPathCmpExpr(XPathCmpExpr.LTE, left, ParseAdditive());
                else if (Accept(XPathTokenType.Gte))
                    left = new XPathCmpExpr(XPathCmpExpr.GTE, left, ParseAdditive());
                else
                    return left;
            }
        }

        private XPathExpression ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                if (Accept(XPathTokenType.Plus))
                    left = new XPathArithExpr(XPathArithExpr.ADD, left, ParseMultiplicative());
                else if (Accept(XPathTokenType.Minus))
                    left = new XPathArithExpr(XPathArithExpr.SUBTRACT, left, ParseMultiplicative());
                else
                    return left;
            }
        }

        private XPathExpression ParseMultiplicative()
        {
            var left = ParseUnary();
            while (true)
            {
                if (Accept(XPathTokenType.Mult))
                    left = new XPathArithExpr(XPathArithExpr.MULTIPLY, left, ParseUnary());
                else if (Accept(XPathTokenType.Div))
                    left = new XPathArithExpr(XPathArithExpr.DIVIDE, left, ParseUnary());
                else if (Accept(XPathTokenType.Mod))
                    left = new XPathArithExpr(XPathArithExpr.MODULO, left, ParseUnary());
                else
                    return left;
            }
        }

        /// <summary>
        /// Unary minus binds looser than union: "-a | b" negates the union of a and b. Its
        /// recursion gives "--1" as Neg(Neg(1)).
        /// </summary>
        private XPathExpression ParseUnary()
        {
            if (Accept(XPathTokenType.Minus))
            {
                return new XPathNumNegExpr(ParseUnary());
            }

            return ParseUnion();
        }

        private XPathExpression ParseUnion()
        {
            var left = ParsePathExpr();
            while (Accept(XPathTokenType.Union))
            {
                left = new XPathUnionExpr(left, ParsePathExpr());
            }

            return left;
        }

        private XPathExpression ParsePathExpr()
        {
            // Reached with no tokens left after an operator, e.g. "1 +".
            var t = Peek();
            if (t == null)
            {
                throw Error("an expression is expected at the end");
            }

            // A filter expression starts with a variable, a parenthesis, a literal, or a name
            // followed by "(" that is not a node type. So "count(x)" is a call, while "text()" is
            // read as a location step.
            var startsFilter = t.Type == XPathTokenType.Var || t.Type == XPathTokenType.LParen
                || t.Type == XPathTokenType.Str || t.Type == XPathTokenType.Num
                || (t.Type == XPathTokenType.QName && PeekType(1) == XPathTokenType.LParen && !IsNodeType(t.Text));

            if (!startsFilter)
            {
                return ParseLocationPath();
            }

            var primary = ParsePrimary();
            var predicates = ParsePredicates();
            // current() comes back from ParsePrimary as a path with Current init, see
            // ParsePrimary.
            var isCurrent = primary is XPathPathExpr current && current.Init == XPathPathInit.Current;

            // With no "/" or "//" after it, the result is the primary alone, or wrapped as a
            // filter when predicates follow.
            if (PeekType(0) != XPathTokenType.Slash && PeekType(0) != XPathTokenType.DblSlash)
            {
                return predicates.Count > 0 ? new XPathFilterExpr(primary, predicates.ToArray()) : primary;
            }

            var steps = new List<XPathStep>();
            // leadingSlash is true because the token just checked is the slash that starts the
            // first step.
            ParseRelativeSteps(steps, true);

            // "current()/a" folds into a single Current path. "current()[p]/a" keeps the filter as
            // the start, like any other expression.
            if (isCurrent && predicates.Count == 0)
            {
                return new XPathPathExpr(XPathPathInit.Current, steps.ToArray());
            }

            var start = predicates.Count > 0 ? new XPathFilterExpr(primary, predicates.ToArray()) : primary;
            // The path is evaluated from the value of start, e.g. "$v/a" or "(x | y)/b".
            return new XPathPathExpr(XPathPathInit.Expr, steps.ToArray(), start);
        }

        private XPathExpression ParseLocationPath()
        {
            var steps = new List<XPathStep>();

            if (Accept(XPathTokenType.Slash))
            {
                // A lone "/" selects the root with no steps. A step is read only when a step token
                // follows, so "/ | x" still parses.
                if (StartsStep(Peek()))
                {
                    ParseRelativeSteps(steps, false);
                }

                return new XPathPathExpr(XPathPathInit.Root, steps.ToArray());
            }

            if (Accept(XPathTokenType.DblSlash))
            {
                // "//a" is shorthand for "/descendant-or-self::node()/a", so two steps are
                // recorded.
                steps.Add(new XPathStep(XPathAxis.DescendantOrSelf, XPathNodeTestType.Node));
                ParseRelativeSteps(steps, false);
                return new XPathPathExpr(XPathPathInit.Root, steps.ToArray());
            }

            // ParseStep throws when no step token follows, e.g. for "]".
            ParseRelativeSteps(steps, false);
            return new XPathPathExpr(XPathPathInit.Context, steps.ToArray());
        }

        /// <summary>
        /// Step ('/' Step | '//' Step)*; with leadingSlash the first step follows a '/' or '//'
        /// still to be read.
        /// </summary>
        private void ParseRelativeSteps(List<XPathStep> steps, bool leadingSlash)
        {
            // Without leadingSlash the first step comes at once. With it, the loop first consumes
            // the slash.
            if (!leadingSlash)
            {
                steps.Add(ParseStep());
            }

            while (true)
            {
                if (Accept(XPathTokenType.DblSlash))
                {
                    // "//" between steps inserts a descendant-or-self::node() step, so "a//b"
                    // yields three steps.
                    steps.Add(new XPathStep(XPathAxis.DescendantOrSelf, XPathNodeTestType.Node));
                }
                else if (!Accept(XPathTokenType.Slash))
                {
                    return;
                }

                steps.Add(ParseStep());
            }
        }

        private XPathStep ParseStep()
        {
            // "." and ".." stand for self::node() and parent::node().
            if (Accept(XPathTokenType.Dot))
            {
                return new XPathStep(XPathAxis.Self, XPathNodeTestType.Node);
            }

            if (Accept(XPathTokenType.DotDot))
            {
                return new XPathStep(XPathAxis.Parent, XPathNodeTestType.Node);
            }

            var axis = XPathAxis.Child;
            if (Accept(XPathTokenType.At))
            {
                axis = XPathAxis.Attribute;
            }
            else if (PeekType(0) == XPathTokenType.QName && PeekType(1) == XPathTokenType.DblColon)
            {
                axis = ParseAxisName(Next().Text);
                Next();
            }

            var t = Next();
            XPathStep step;
            // Next returns null at the end of input. That falls to default, where Describe names
            // the end of the expression.
            switch (t?.Type)
            {
                case XPathTokenType.Wildcard:
                    step = new XPathStep(axis, XPathNodeTestType.Wildcard);
                    break;
                case XPathTokenType.NsWildcard:
                    step = new XPathStep(axis, XPathNodeTestType.NamespaceWildcard, t.Text);
                    break;
                // This guarded case must stay before the plain QName case, or "node()" would be
                // taken as an element named node.
                case XPathTokenType.QName when PeekType(0) == XPathTokenType.LParen:
                    if (!IsNodeType(t.Text))
                    {
                        throw Error("a function call cannot be a location step: " + t.Text + "()");
                    }
                    // Only node() and text() are supported. comment() and processing-instruction()
                    // are recognised as node types but rejected here.
                    if (t.Text != "node" && t.Text != "text")
                    {
                        throw Error(t.Text + "() node tests are not supported");
                    }
                    // Skips the "(" that the guard peeked at.
                    Next();
                    Expect(XPathTokenType.RParen);
                    step = new XPathStep(axis, t.Text == "node" ? XPathNodeTestType.Node : XPathNodeTestType.Text);
                    break;
                case XPathTokenType.QName:
                    step = new XPathStep(axis, XPathNodeTestType.Name, t.Text);
                    break;
                default:
                    throw Error("a location step is expected, found " + Describe(t));
            }

            // Each predicate is kept on the step it follows, e.g. "a[1]/b[2]" gives each step one
            // predicate.
            step.Predicates = ParsePredicates().ToArray();
            return step;
        }

        private List<XPathExpression> ParsePredicates()
        {
            var predicates = new List<XPathExpression>();
            while (Accept(XPathTokenType.LBrack))
            {
                // A predicate is a full expression, so predicates may nest paths with their own
                // predicates.
                predicates.Add(ParseOr());
                Expect(XPathTokenType.RBrack);
            }

            return predicates;
        }

        private XPathExpression ParsePrimary()
        {
            // ParsePrimary is only called when ParsePathExpr has found a filter start, so t is
            // never null. Its default case is always a name followed by "(".
            var t = Next();
            switch (t.Type)
            {
                case XPathTokenType.Var:
                    return new XPathVariableReference(new XPathQName(t.Text));
                case XPathTokenType.Str:
                    return new XPathStringLiteral(t.Text);
                case XPathTokenType.Num:
                    return new XPathNumericLiteral(t.Number);
                case XPathTokenType.LParen:
                    var inner = ParseOr();
                    Expect(XPathTokenType.RParen);
                    return inner;
                default:
                    // QName '(' : a function call
                    Next();
                    var args = new List<XPathExpression>();
                    if (!Accept(XPathTokenType.RParen))
                    {
                        do
                        {
                            args.Add(ParseOr());
                        }
                        while (Accept(XPathTokenType.Comma));
                        Expect(XPathTokenType.RParen);
                    }

                    // current() with no arguments, in any letter case, becomes a path from the
                    // current node. With arguments it stays an ordinary call.
                    if (args.Count == 0 && t.Text.Equals("current", StringComparison.OrdinalIgnoreCase))
                    {
                        return new XPathPathExpr(XPathPathInit.Current, new XPathStep[0]);
                    }

                    return new XPathFuncExpr(t.Text, args.ToArray());
            }
        }

        private XPathAxis ParseAxisName(string name)
        {
            // Axis names match case-sensitively; any other name throws at the token after the
            // "::".
            switch (name)
            {
                case "child":
                    return XPathAxis.Child;
                case "descendant":
                    return XPathAxis.Descendant;
                case "parent":
                    return XPathAxis.Parent;
                case "ancestor":
                    return XPathAxis.Ancestor;
                case "following-sibling":
                    return XPathAxis.FollowingSibling;
                case "preceding-sibling":
                    return XPathAxis.PrecedingSibling;
                case "following":
                    return XPathAxis.Following;
                case "preceding":
                    return XPathAxis.Preceding;
                case "attribute":
                    return XPathAxis.Attribute;
                case "namespace":
                    return XPathAxis.Namespace;
                case "self":
                    return XPathAxis.Self;
                case "descendant-or-self":
                    return XPathAxis.DescendantOrSelf;
                case "ancestor-or-self":
                    return XPathAxis.AncestorOrSelf;
                default:
                    throw Error("unknown axis '" + name + "'");
            }
        }

        private static bool IsNodeType(string name)
        {
            // Separates node tests from function calls in ParsePathExpr and ParseStep.
            return name == "node" || name == "text" || name == "comment" || name == "processing-instruction";
        }

        private static bool StartsStep(XPathToken t)
        {
            // Lists the tokens ParseStep can begin with. ParseLocationPath uses it to decide
            // whether "/" has steps after it.
            if (t == null)
            {
                return false;
            }

            switch (t.Type)
            {
                case XPathTokenType.Dot:
                case XPathTokenType.DotDot:
                case XPathTokenType.At:
                case XPathTokenType.Wildcard:
                case XPathTokenType.NsWildcard:
                case XPathTokenType.QName:
                    return true;
                default:
                    return false;
            }
        }

        private XPathToken Peek()
        {
            return _index < _tokens.Count ? _tokens[_index] : null;
        }

        private XPathTokenType? PeekType(int offset)
        {
            // Nullable so that past the end, comparisons with a token type are simply false
            // instead of indexing out of range.
            return _index + offset < _tokens.Count ? _tokens[_index + offset].Type : (XPathTokenType?)null;
        }

        private XPathToken Next()
        {
            return _index < _tokens.Count ? _tokens[_index++] : null;
        }

        private bool Accept(XPathTokenType type)
        {
            // The cursor moves only on a match, so callers can test several types in turn.
            if (PeekType(0) != type)
            {
                return false;
            }

            _index++;
            return true;
        }

        private void Expect(XPathTokenType type)
        {
            if (!Accept(type))
            {
                throw Error("expected " + type + ", found " + Describe(Peek()));
            }
        }

        private string Describe(XPathToken t)
        {
            if (t == null)
            {
                return "the end of the expression";
            }

            // Operator tokens carry no text and are named by their type.
            return t.Text != null ? "'" + t.Text + "'" : t.Type.ToString();
        }

        private XPathSyntaxException Error(string what)
        {
            var t = Peek();
            // Positions are reported from 1, taken from the token at the cursor. At the end of
            // input no position is given.
            var at = t != null ? " at position " + (t.Position + 1) : string.Empty;
            return new XPathSyntaxException("Invalid expression '" + _text + "': " + what + at);
        }
    }
}
