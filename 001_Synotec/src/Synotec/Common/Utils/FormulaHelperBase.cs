/*
 * Expands text templates against a tree of form answers. ReplaceAllPlaceholders runs a fixed
 * pipeline. Repeat blocks are unrolled once per repeat-group answer, recursing with that answer as
 * parent. HIDEIFSTART…HIDEIFEND sections are dropped when their XPath condition is true. Eval
 * blocks are computed through the NRosa XPath parser, and the remaining data-name placeholders
 * become answer values or display text. A placeholder may name a registered sub-context, which
 * then supplies the answers and date formatter used to resolve it. ParameteriseAllPlaceholders
 * follows a similar path but passes every resolved placeholder to a caller delegate, and
 * CurrentItemNo is instance state rewritten during each repeat expansion.
 */
using ServiceStack;
using System.Text.RegularExpressions;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Utils;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using NRosa.Xpath.Parser;


namespace Synotec.Common.Utils;

/// <summary>
/// Subclasses supply the answer list and date formatter. The self-referencing constraint lets an
/// answer's Answers children be typed as TAnswer, so nested lookups need no casts.
/// </summary>
public abstract class FormulaHelperBase<TAnswer> where TAnswer : FormAnswerBase<TAnswer>
{

    /// <summary>
    /// Built-in values keyed by name without the leading '%', matched case-insensitively. Each
    /// entry is a factory called at every lookup, so a time value is taken when the text is
    /// replaced. Nothing in this class adds entries.
    /// </summary>
    public Dictionary<string, Func<object?>> BuiltIns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Opening text of row and section directives; the XPath condition and a closing ")}}" follow
    /// each one.
    /// </summary>
    public const string HIDEROWIF = "{{!HIDEROWIF(";
    public const string HIDEIFSTART = "{{!HIDEIFSTART(";
    public const string REPEATROWHIDEIF = "{{!REPEATIFROWHIDE(";
    public const string REPEATHIDESTARTIF = "{{!REPEATHIDESTARTIF(";
    
    /// <summary>
    /// Closing markers for repeat blocks and hide-if sections.
    /// </summary>
    public const string REPEATEND = "{{!REPEATEND}}";
    public const string HIDEIFEND = "{{!HIDEIFEND}}";
    
    /// <summary>
    /// Doubled braces are string.Format escapes. Formatting with a–f gives
    /// "{{!IMAGE|a|b|c|d|e|f}}", the form ExcelImageRegex matches.
    /// </summary>
    public const string IMAGE = "{{{{!IMAGE|{0}|{1}|{2}|{3}|{4}|{5}}}}}";

    /// <summary>
    /// Format for a length rule: with {0}=x, {1}=2, {2}=5 it yields REGEX(x, "^.{2,5}$").
    /// </summary>
    public const string RestrictLengthRegex = "REGEX({0}, \"^.{{{1},{2}}}$\")";
    
    
    
    /// <summary>
    /// The WithBrackets variants capture the marker as group 1 and the condition as group 2; the
    /// plain variants capture the condition as group 1. The lazy match ends the condition at the
    /// first ")}}".
    /// </summary>
    public static readonly Regex HideRowIfWithBracketsRegex = new(@"({{\!HIDEROWIF\()(.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex HideRowIfRegex = new(@"{{\!HIDEROWIF\((.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex RepeatHideRowIfRegex = new(@"{{\!REPEATIFROWHIDE\((.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex HideIfStartWithBracketsRegex = new(@"({{\!HIDEIFSTART\()(.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex HideIfStartRegex = new(@"{{\!HIDEIFSTART\((.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Greedy and without Singleline, so the match runs to the last "}}" on the same line.
    /// </summary>
    public static readonly Regex HideIfEndRegex = new(@"{{\!HIDEIFEND.*}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the condition and group 2 the content without surrounding whitespace. [\S|\s]
    /// matches any character including newlines, so content may span lines, and each start pairs
    /// with the first end after it.
    /// </summary>
    public static readonly Regex HideIfStartEndRegex = new(@"{{\!HIDEIFSTART\((.*?)\)}}[\s]*([\S|\s]*?)[\s]*{{\!HIDEIFEND}}", RegexOptions.IgnoreCase | RegexOptions.Compiled |  RegexOptions.CultureInvariant);
    public static readonly Regex RepeatHideIfStartRegex = new(@"{{\!REPEATHIDESTARTIF\((.*?)\)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex RepeatStartRegex = new(@"{{\!REPEATSTART.*?}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex RepeatEndRegex = new(@"{{\!REPEATEND.*?}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex RepeatRowRegex = new(@"{{\!REPEATROW.*?}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Singleline lets a block span lines. Group 1 is the body up to the first following REPEATEND.
    /// </summary>
    public static readonly Regex RepeatRegex = new(@"{{\!REPEATSTART}}(.*?){{\!REPEATEND}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "|(word|digits)" and captures the word, e.g. "|(Qty|3)" gives "Qty".
    /// </summary>
    public static readonly Regex HideRepeatPlaceholder = new(@"\|\((\w+)\|\d+\)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures everything between "{{!IMAGE" and the first "}}", including newlines.
    /// </summary>
    public static readonly Regex ExcelImageRegex = new(@"{{\!IMAGE(.*?)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    
    /// <summary>
    /// May be null; ReplaceAllPlaceholders and HasFormAnswers check for that.
    /// </summary>
    protected abstract List<TAnswer> FormAnswers { get; }
    protected abstract IDateTimeFormatter DateTimeFormatter { get; }
    /// <summary>
    /// Registration order matters: a numeric context in a placeholder indexes this list.
    /// </summary>
    private List<FormulaHelperBase<TAnswer>> _subContexts = new List<FormulaHelperBase<TAnswer>>();

    /// <summary>
    /// Lookup tables for named contexts, case-insensitive; the first sub-context registered under a
    /// name keeps it.
    /// </summary>
    private Dictionary<string, FormulaHelperBase<TAnswer>> _subContextsByActivityName = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, FormulaHelperBase<TAnswer>> _subContextsByScreenName = new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Index of the repeat row being expanded; reset to 0 after each repeat block.
    /// </summary>
    public int CurrentItemNo { get; set; }
    /// <summary>
    /// Passed to every XPath evaluation made by EvalExpression.
    /// </summary>
    public EvaluationContext EvalCtxt {get;set;}
    
    protected bool HasFormAnswers => FormAnswers != null && FormAnswers.Count > 0;

    /// <summary>
    /// Names are trimmed and spaces become underscores, so "Site Visit" and "site_visit" reach the
    /// same entry. A sub-context whose name is taken is still appended to the list and stays
    /// reachable by index.
    /// </summary>
    protected void AddSubContext(FormulaHelperBase<TAnswer> subContext, string? activityName=null, string? screenName=null)
    {
        _subContexts.Add(subContext);
        activityName = activityName?.Trim().Replace(" ", "_");
        if (activityName.HasValue() && !_subContextsByActivityName.ContainsKey(activityName))
        {
            _subContextsByActivityName[activityName] = subContext;
        }
        screenName = screenName?.Trim().Replace(" ", "_");
        if (screenName.HasValue() && !_subContextsByScreenName.ContainsKey(screenName))
        {
            _subContextsByScreenName[screenName] = subContext;
        }
    }

    /// <summary>
    /// Resolution order is activity name, then screen name, then numeric index, falling back to
    /// this instance. For example, context "2" with three sub-contexts gives _subContexts[2] unless
    /// some sub-context is registered under the name "2". Without a context prefix, the data name
    /// comes from SharedUtils.ExtractDataName.
    /// </summary>
    private FormulaHelperBase<TAnswer> GetSubContext(string placeholder, out string dataname)
    {
        var m = FormulaUtils.ContextDataNameRegex.Match(placeholder);
        if (!m.Success)
        {
            dataname = SharedUtils.ExtractDataName(placeholder);
            return this;
        }
        dataname = m.Groups["DataName"].Value;
        if (_subContexts.IsNullOrEmpty())
        {
            return this;
        }
        var context = m.Groups["Context"].Value?.Trim().Replace(" ", "_");
        if (context.IsNullOrEmpty())
        {
            return this;
        }
        if (_subContextsByActivityName.TryGetValue(context, out var subContext))
        {
            return subContext;
        }
        if (_subContextsByScreenName.TryGetValue(context, out var subContext2))
        {
            return subContext2;
        }
        if (int.TryParse(context, out var index) && index >= 0 && index < _subContexts.Count)
        {
            return _subContexts[index];
        }
        return this;
    }

    /// <summary>
    /// Order matters. Repeats run first so each row is resolved with its own answer as parent. Hide
    /// sections are removed before evals and data names. Escaping runs last because repeat output
    /// is shielded as "{*{…}*}" from the later passes and must be restored. Null or empty text
    /// returns an empty string.
    /// </summary>
    public string ReplaceAllPlaceholders(string text, TAnswer? parent, bool replaceWithAnswerText = false, char removeTrailing = '\0')
    {
        if (text.IsNullOrEmpty())
        {
            return string.Empty;
        }
        // Without an answer list, repeat blocks are left in the text unexpanded.
        if (FormAnswers != null)
        {
            text = ReplaceRepeats(text, replaceWithAnswerText, removeTrailing);
        }
        text = ReplaceHideIfStartEnd(text, parent);
        text = ReplaceEvals(text, parent);
        text = ReplaceDataNames(text, parent, replaceWithAnswerText);
        text = EscapeTemplateSyntax(text);
        return text;
    }

    public string EscapeTemplateSyntax(string? text)
    {
        if (text.IsNullOrEmpty())
        {
            return text;
        }
        return text.Replace("{*{", "{{").Replace("}*}", "}}");
    }

    /// <summary>
    /// For each repeat block, the first non-built-in placeholder whose parent answer is a repeat
    /// group defines the rows. When no placeholder qualifies, or the block has no placeholders, the
    /// block is replaced by an empty string.
    /// </summary>
    public string ReplaceRepeats(string body, bool replaceWithAnswerText=false, char removeTrailing = '\0')
    {
        if (body.IsNullOrEmpty())
        {
            return body;
        }
        body = RepeatRegex.Replace(body, match =>
        {
            var text = match.Groups[1].Value;
            var placeholders = FormulaUtils.DataNameRegex.Matches(text);
            if (placeholders.Count == 0)
            {
                return string.Empty;
            }
            var answers = new List<TAnswer>();
            foreach (Match placeholder in placeholders)
            {
                var subContext = GetSubContext(placeholder.Value, out var dataname);
                // Built-ins have no parent answer, so they cannot drive a repeat.
                if (dataname.StartsWith("%"))
                {
                    continue;
                }
                var datanameParentResponse = FormEntryUtils.FindParentOfDataName(subContext.FormAnswers, dataname);
                if (datanameParentResponse == null)
                {
                    continue;
                }
                // Appends every answer carrying the parent's name, i.e. every row of that group.
                FormEntryUtils.FindAllAnswersByDataName(subContext.FormAnswers, datanameParentResponse.Name, answers);
                // Only a repeat group is accepted; otherwise the list is cleared and the next
                // placeholder is tried.
                if (answers.Count > 0 && answers[0].Type == FormElementType.RepeatGroup)
                {
                    break;
                }
                answers.Clear();
            }
            var replaceText = string.Empty;
            CurrentItemNo = 0;
            while (CurrentItemNo < answers.Count)
            {
                // Each row runs the full pipeline with the row as parent. Its output braces are
                // then shielded so the outer passes over the whole body do not re-match values
                // inserted from answers.
                var currText = ReplaceAllPlaceholders(text, answers[CurrentItemNo], replaceWithAnswerText).Replace("{{", "{*{").Replace("}}", "}*}");
                currText = ReplaceHideIfStartEnd(currText, answers[CurrentItemNo]);
                replaceText += currText;
                CurrentItemNo++;
            }
            CurrentItemNo = 0;
            if (removeTrailing != 0)
            {
                // Removes whitespace, then every trailing removeTrailing character from the joined
                // rows, e.g. "a, b, " with ',' becomes "a, b". This applies only to the whole
                // block; the per-row call uses the default.
                replaceText = replaceText.TrimEnd().TrimEnd(removeTrailing);
            }
            return replaceText;
        });
        return body;
    }

    /// <summary>
    /// The condition is evaluated as a boolean with parent as context. True removes the section;
    /// any other result keeps the content without its surrounding whitespace.
    /// </summary>
    public string ReplaceHideIfStartEnd(string expr, TAnswer? parent)
    {
        if (expr.IsNullOrEmpty())
        {
            return string.Empty;
        }
        
        //{{!HIDEIFSTART(XPath expression)}}content{{!HIDEIFEND}}
        
        expr = HideIfStartEndRegex.Replace(expr, match =>
        {
            var hideIf = match.Groups[1].Value;
            var otherwise = match.Groups[2].Value;
            
            var hide = EvalExpressionBool(hideIf, parent);
            if (hide)
            {
                return string.Empty;
            }
            return otherwise;
        });
        return expr;
    }
    
    /// <summary>
    /// Replaces each data-name placeholder with the answer value, or its display text when
    /// replaceWithAnswerText is set. With forEval, each value becomes a quoted XPath string
    /// literal. Missing answers give an empty string, or '' in eval mode.
    /// </summary>
    public string ReplaceDataNames(string expr, TAnswer? parent, bool replaceWithAnswerText=false, bool forEval=false, Dictionary<string,TAnswer>? children = null)
    {
        if (expr.IsNullOrEmpty())
        {
            return string.Empty;
        }
        expr = FormulaUtils.DataNameRegex.Replace(expr, match =>
        {
            var subExpr = GetSubContext(match.Value, out var dataname);
            string? text = null;
            if (dataname.StartsWith("%"))
            {
                // Built-ins are resolved on the selected sub-context. replaceWithAnswerText
                // doubles as useProviderDateFormat, so raw-value mode renders dates as ISO 8601.
                text = subExpr.GetTextForBuiltin(dataname.Substring(1), replaceWithAnswerText);
            }
            else if (subExpr.HasFormAnswers)
            {
                TAnswer? answer = default;
                TAnswer? parentAnswer = default;
                // A children map gives the current row of each nested repeat group, keyed by group
                // name.
                if (children != null)
                {
                    var datanameParentResponse = FormEntryUtils.FindParentOfDataName(subExpr.FormAnswers, dataname);
                    var datanameParent = datanameParentResponse?.Name;
                    // With children, an answer is taken only from a child row holding that data
                    // name. A nested group without a row here gives none; other names are found
                    // as without children.
                    if (datanameParent != null && children.ContainsKey(datanameParent) && children[datanameParent] != null)
                    {
                        // The first child row whose answers include the name supplies the parent
                        // for the lookup. If no row has it, the answer stays null and the
                        // placeholder becomes empty.
                        if (children.Any(c => c.Value != null && c.Value.Answers != null && c.Value.Answers.Any(a => a.Name == dataname)))
                        {
                            parentAnswer = children.First(c => c.Value?.Answers != null && c.Value.Answers.Any(a => a.Name == dataname)).Value;
                            answer = FormEntryUtils.FindAnswerWithin(subExpr.FormAnswers, dataname, parentAnswer);
                        }
                    }
                    else
                    {
                        // Here the name's group is absent from the map or its row is null. In the
                        // null-row case, lookup happens only if parent holds the name directly.
                        if (datanameParent == null || !children.ContainsKey(datanameParent) || parent.Answers.Any(a => a.Name == dataname))
                        {
                            answer = FormEntryUtils.FindAnswerWithin(subExpr.FormAnswers, dataname, parent);
                        }
                    }
                }
                else
                {
                    answer = FormEntryUtils.FindAnswerWithin(subExpr.FormAnswers, dataname, parent);
                }
                if (answer == null)
                {
                    text = string.Empty;
                }
                else if (replaceWithAnswerText)
                {
                    // Display text is formatted with the sub-context's own formatter.
                    text = answer.GetAnswerText(subExpr.DateTimeFormatter);
                }
                else
                {
                    text = answer.Value;
                }
            }
            
            // Values are trimmed; a null value becomes empty.
            text =  text == null ? string.Empty : text.Trim();
            if (!forEval)
            {
                return text;
            }
            text = text.Replace("‘", "'").Replace("’", "'")
                .Replace("'", "\\u0027")
                .Replace("\"", "\\u0022");
            return "'" + text + "'";


        });
        return expr;
    }

    /// <summary>
    /// Each eval match is replaced by its evaluated string, taking group 1 or, if that is empty,
    /// group 2.
    /// </summary>
    public string ReplaceEvals(string text, TAnswer? parent, Dictionary<string,TAnswer>? children = null)
    {
        text = FormulaUtils.EvalRegex.Replace(text, match =>
        {
            var innerTxt = match.Groups[1].Value;
            if (string.IsNullOrEmpty(innerTxt))
            {
                innerTxt = match.Groups[2].Value;
            }
            return EvalExpression(innerTxt, parent, children);
        });
        return text;
    }
    
    /// <summary>
    /// Unknown names give an empty string. A DateTime is rendered as ISO 8601 when
    /// useProviderDateFormat is false or the name contains "UTC" (e.g. "NowUtc"); otherwise it uses
    /// the formatter's short date-time. Other values use ToString, and a null result returns null.
    /// </summary>
    public string? GetTextForBuiltin(string builtInName, bool useProviderDateFormat=true)
    {
        if (!BuiltIns.ContainsKey(builtInName))
        {
            return string.Empty;
        }
        var v = BuiltIns[builtInName]();
        if ((v != null) && (v is DateTime))
        {
            var time = (DateTime)v;
            if (!useProviderDateFormat || builtInName.ToUpper().Contains("UTC"))
                return time.To8601DateTime();
            return DateTimeFormatter.ToShortDateTime(time);
        }
        return v?.ToString();
    }

    public string EvalExpression(string expr, TAnswer? parent, Dictionary<string,TAnswer>? children = null)
    {
        expr = ReplaceDataNames(expr, parent, false, true, children);
        expr = expr.Replace("‘", "'").Replace("’", "'");
        expr = expr.Replace("“", "\"").Replace("”", "\"");
        // Without Singleline, a comment spanning a newline is not removed.
        expr = Regex.Replace(expr, @"/\*.*?\*/", string.Empty);
        try
        {
            var result = XPathParseTool.ParseXPath(expr).Eval(null, EvalCtxt);
            return SharedUtils.DecodeUnicodeSequences(XPathFuncExpr.ToString(result, true));
        }
        catch(NullReferenceException ex)
        {
            throw new XPathException("Invalid or poorly formed formula: " + expr);
        }
        catch(XPathSyntaxException ex)
        {
            throw new XPathException("Invalid or poorly formed formula: " + expr);
        }
    }
    
    /// <summary>
    /// Every data-name placeholder is replaced by the literal '123', so a formula can be checked
    /// without answers. Unless parseOnly is set, it is also evaluated with a fresh
    /// EvaluationContext(true). Any exception gives false.
    /// </summary>
    public static bool IsValidFormula(string expr, bool parseOnly = false)
    {
        expr = FormulaUtils.DataNameRegex.Replace(expr, _ => "'123'");
        try
        {
            var tempContext = XPathParseTool.ParseXPath(expr);
            if (parseOnly)
            {
                return true;
            }
            var result = tempContext.Eval(null, new EvaluationContext(true));
            SharedUtils.DecodeUnicodeSequences(XPathFuncExpr.ToString(result, true));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    public static bool ContainsPlaceholders(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // True if the text has a repeat block or anything FormulaUtils counts as a placeholder.
        return RepeatRegex.IsMatch(text) || FormulaUtils.ContainsPlaceholders(text);
    }
    
    /// <summary>
    /// The text must contain "{{%". When searchIn is given, some enum name must also appear
    /// anywhere in the text, ignoring case, not necessarily inside the placeholder. An empty array
    /// gives false.
    /// </summary>
    public static bool ContainsBuiltIn<TEnum>(string text, TEnum[]? searchIn = null)
    {
        if (!ContainsBuiltIn(text))
        {
            return false;
        }
        if (searchIn == null)
        {
            return true;
        }
        return searchIn.Any(b => text.ContainsIgnoreCase(b!.ToString()!));
    }
    
    public static bool ContainsBuiltIn(string? text)
    {
        return text.HasValue() && text.Contains("{{%");
    }
    
    /// <summary>
    /// Any result other than "true" or "false" parses to false, e.g. "1". Exceptions from
    /// EvalExpression still propagate.
    /// </summary>
    public bool EvalExpressionBool(string expr, TAnswer? parent, Dictionary<string, TAnswer>? children = null)
    {
        bool.TryParse(EvalExpression(expr, parent, children), out var result);
        return result;
    }
    
    /// <summary>
    /// Receives the raw placeholder or eval expression, the resolved value, the answer's parent and
    /// the answer (both null for evals), and the row index (-1 outside a repeat).
    /// </summary>
    public delegate string GetPlaceHolder(string placeholder, string value, TAnswer? parent, TAnswer? answer, int repeatIdx);

    /// <summary>
    /// Mirrors ReplaceAllPlaceholders but returns whatever the delegate builds for each
    /// placeholder. Rows of nested repeat groups are paired with their parent row so child values
    /// resolve per iteration.
    /// </summary>
    public string ParameteriseAllPlaceholders(string text, GetPlaceHolder getPlaceholder, TAnswer? parent = null, int repeatIdx=-1, 
        bool replaceWithAnswerText = false, char removeTrailing = '\0', bool atleastOneRepeat=false, List<(TAnswer parent,Dictionary<string, TAnswer>? children)>? childrenAndParent=null)
    {
        text = RepeatRegex.Replace(text, match =>
        {
            var innerText = match.Groups[1].Value;
            var placeholders = FormulaUtils.DataNameRegex.Matches(innerText);
            if (placeholders.Count == 0)
            {
                return string.Empty;
            }
            var answers = new List<TAnswer>();
            var childrenAndParent = new List<(TAnswer parent, Dictionary<string, TAnswer>? children)>();
            foreach (Match placeholder in placeholders)
            {
                var subContext = GetSubContext(placeholder.Value, out var dataname);
                if (dataname.StartsWith("%"))
                {
                    continue;
                }
                var datanameParentResponse = FormEntryUtils.FindParentOfDataName(subContext.FormAnswers, dataname);
                if (datanameParentResponse == null)
                {
                    continue;
                }
                FormEntryUtils.FindAllAnswersByDataName(subContext.FormAnswers, datanameParentResponse.Name, answers);

                foreach (var ans in answers)
                {
                    // A parent row's child repeat groups are kept only when some instance holds a
                    // data name used in the block.
                    var optionsForRepeat = ans.Answers?.Where(p => p.Type == FormElementType.RepeatGroup);
                    if ((optionsForRepeat != null) && optionsForRepeat.HasValues())
                    {
                        var optionsForRepeatInDictionary = new Dictionary<string, List<TAnswer>>();
                        foreach (var ch in optionsForRepeat.DistinctBy(c => c.Name).ToList())
                        {
                            if (optionsForRepeat != null && optionsForRepeat.Where(c => c.Name == ch.Name).Any(c => c.Answers != null && c.Answers.Any(a => a.Name.In(placeholders.Cast<Match>().Select(m => SharedUtils.ExtractDataName(m.Value)).ToArray()))))
                            {
                                optionsForRepeatInDictionary.Add(ch.Name,
                                    optionsForRepeat.Where(c => c.Name == ch.Name).ToList());
                            }
                        }
                        // The entry count is the largest instance count among the kept groups.
                        // With group A at 3 rows and B at 2, there are 3 entries, and the third
                        // maps B to null through ElementAtOrDefault.
                        var numOfRepeats = optionsForRepeatInDictionary.HasValues() ? optionsForRepeatInDictionary.Max(c => c.Value.Count) : 0;
                        if (numOfRepeats > 0)
                        {
                            for (int i = 0; i < numOfRepeats; i++)
                            {
                                childrenAndParent.Add((ans, optionsForRepeatInDictionary.ToDictionary(d => d.Key,
                                    d => d.Value.ElementAtOrDefault(i))));
                            }
                        }
                        else
                        {
                            // Rows without relevant child groups get a single entry with no
                            // children map.
                            childrenAndParent.Add((ans, null));
                        }
                        continue;
                    }
                    childrenAndParent.Add((ans, null));
                }
                // As in ReplaceRepeats, only a repeat group's rows are kept; otherwise the next
                // placeholder is tried.
                if (childrenAndParent.Count > 0 && childrenAndParent[0].parent.Type == FormElementType.RepeatGroup)
                {
                    break;
                }
                childrenAndParent.Clear();
                answers.Clear();
            }
            var replaceText = string.Empty;
            CurrentItemNo = 0;
            while (CurrentItemNo < childrenAndParent.Count)
            {
                // The whole list and the row index are passed down so the inner call can read
                // childrenAndParent[repeatIdx].children. removeTrailing and atleastOneRepeat are
                // not propagated.
                var currText = ParameteriseAllPlaceholders(innerText, getPlaceholder, childrenAndParent[CurrentItemNo].parent,
                                CurrentItemNo, replaceWithAnswerText, '\0', false, childrenAndParent);
                currText = ReplaceHideIfStartEnd(currText, childrenAndParent[CurrentItemNo].parent);
                replaceText += currText;
                CurrentItemNo++;
            }
            CurrentItemNo = 0;
            if (removeTrailing != 0)
            {
                replaceText = replaceText.TrimEnd().TrimEnd(removeTrailing);
            }
            // With atleastOneRepeat, a block that produced nothing keeps its body once,
            // placeholders intact. The later passes then resolve them against the outer parent.
            if (atleastOneRepeat && replaceText.IsNullOrEmpty())
            {
                if (removeTrailing != 0)
                {
                    innerText = innerText.TrimEnd().TrimEnd(removeTrailing);
                }
                return innerText;
            }
            return replaceText;
        });
        
        
        
        // Hide sections outside repeats are evaluated with the caller's parent.
        text = ReplaceHideIfStartEnd(text, parent);
        text = FormulaUtils.EvalRegex.Replace(text, match =>
        {
            var txt = match.Groups[1].Value;
            if (string.IsNullOrEmpty(txt))
            {
                txt = match.Groups[2].Value;
            }
            // Within a row, evals see that row's children map. The delegate gets the expression as
            // the placeholder and the evaluated result as the value.
            return getPlaceholder.Invoke(txt, EvalExpression(txt, parent, repeatIdx >= 0 && childrenAndParent != null ? childrenAndParent[repeatIdx].children : null), null, null, repeatIdx);
        });
        text = FormulaUtils.DataNameRegex.Replace(text, match =>
        {
            var subContext = GetSubContext(match.Value, out var dataname);
            string? text = null;
            TAnswer? answer = null;
            if (dataname.StartsWith("%"))
            {
                var t = dataname.Substring(1).ToUpper();
                text = subContext.GetTextForBuiltin(t, replaceWithAnswerText);
            }
            else if (subContext.HasFormAnswers)
            {
                var datanameParentResponse = FormEntryUtils.FindParentOfDataName(subContext.FormAnswers, dataname);
                string? datanameParent = datanameParentResponse?.Name;
                // If parent directly holds the group containing the name, the value comes from the
                // current row of that child group. The group match here ignores case, but the
                // lookups below compare names exactly.
                if ((parent?.Answers != null) && parent.Answers.Any(a => SharedUtils.FastEqualsIgnoreCase(a.Name, datanameParent ?? string.Empty, false)))
                {
                    if (childrenAndParent[repeatIdx].children != null && childrenAndParent[repeatIdx].children.Values.HasValues())
                    {
                        answer = childrenAndParent[repeatIdx].children?.Values.FirstOrDefault(a => ((FormAnswerBase<TAnswer>?)a)?.Name == datanameParent)?.Answers?.FirstOrDefault(a => a.Name == dataname);
                    }
                }
                else
                {
                    // Otherwise the answer is searched for under parent as in ReplaceDataNames.
                    answer =  FormEntryUtils.FindAnswerWithin(subContext.FormAnswers, dataname, parent);
                }
                if (answer == null)
                {
                    text = string.Empty;
                }
                else if (replaceWithAnswerText)
                {
                    text = answer.GetAnswerText(subContext.DateTimeFormatter);
                }
                else
                {
                    text = answer.Value;
                }
            }
            
            text =  text == null ? string.Empty : text.Trim();
            // The name's parent answer is looked up again and handed to the delegate along with
            // the original placeholder text.
            var parentAnswer = FormEntryUtils.FindParentOfDataName(subContext.FormAnswers, dataname);
            return getPlaceholder.Invoke(match.Value, text, parentAnswer, answer, repeatIdx);
        });
        return text;
    }
    
    /// <summary>
    /// True when any data name in expr resolves, through its sub-context, to a parent of type
    /// RepeatGroup. Names are wrapped in braces so GetSubContext can parse a context prefix.
    /// </summary>
    public bool ContainsRepeatFields(string expr)
    {
        return FormulaUtils.GetDataNamesInExpr(expr, true).Select(d =>
        {
            var subContext = GetSubContext("{{" + d + "}}", out var dataname);
            return FormEntryUtils.FindParentOfDataName(subContext.FormAnswers, dataname);
        }).Where(p => p != null).Any(d => d!.Type == FormElementType.RepeatGroup);
    }
}
