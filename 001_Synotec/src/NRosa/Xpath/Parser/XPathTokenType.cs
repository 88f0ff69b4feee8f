/*
 * Kinds of token that XPathParser consumes: punctuation, operators, name and namespace wildcards,
 * qualified names, string and number literals, and variables.
 */
namespace NRosa.Xpath.Parser
{
    /// <summary>
    /// Kinds of token produced by XPathLexer.
    /// </summary>
    public enum XPathTokenType
    {
        LParen,
        RParen,
        LBrack,
        RBrack,
        Dot,
        DotDot,
        At,
        Comma,
        DblColon,
        Slash,
        DblSlash,
        Union,
        Plus,
        Minus,
        Eq,
        Neq,
        Lt,
        Lte,
        Gt,
        Gte,
        And,
        Or,
        Div,
        Mod,
        Mult,
        Wildcard,
        NsWildcard,
        QName,
        Str,
        Num,
        Var
    }
}
