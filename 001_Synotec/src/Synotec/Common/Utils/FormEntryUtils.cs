/*
 * Turns an XML answer document into a tree of typed answer nodes, matching each XML element to a
 * form element definition by name, and offers searching, sanitising and plain-text output over
 * that tree. ProcessXmlIntoAnswers walks the root's child elements recursively, and CreateAnswer
 * takes each node's type, personal-data flag and normalised value from the matching definition.
 * After each sibling list is built, EnsureRepeatsAreConsistent removes empty repeat instances and
 * pads the others so every instance of a repeat has the same child names. The search helpers walk
 * Answers depth first, checking a node before its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NRosa.Xform.Util;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// Self-referencing generic so Answers and every static helper work with the derived answer
    /// type; Answers stays null for nodes built from XML elements without child elements.
    /// </summary>
    public class FormAnswerBase<TAnswer> where TAnswer : FormAnswerBase<TAnswer>
    {
        public string Name { get; set; }
        public FormElementType Type { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Set true only on the placeholder children added by EnsureRepeatsAreConsistent; otherwise
        /// left null.
        /// </summary>
        public bool? Irrelevant { get; set; }
        public bool? IsPersonalData { get; set; }
        public List<TAnswer> Answers { get; set; }
        
        public bool IsFileAnswer()
        {
            return FormEntryUtils.IsFileElement(Type);
        }
        
        public bool IsInternal()
        {
            return Type == FormElementType.Internal || FormulaUtils.IsInternal(Name);
        }
        
        public bool IsUsableField()
        {
            return FormEntryUtils.IsUsableField(Type) && !FormulaUtils.IsInternal(Name);
        }

        /// <summary>
        /// With showGroups, anything not internal passes, groups included; without it, only usable
        /// fields pass. Hidden, Rest and Action types are then dropped unless showHiddens is set. A
        /// Group answer with showGroups false returns false whatever showHiddens is.
        /// </summary>
        public bool CanGenerallyDisplay(bool showHiddens, bool showGroups)
        {
            if (!(showGroups ? !IsInternal() : IsUsableField()))
            {
                return false;
            }

            if (showHiddens)
            {
                return true;
            }

            return !(Type == FormElementType.Hidden || Type == FormElementType.Rest || Type == FormElementType.Action);
        }

        public bool HasValue()
        {
            return Value.HasValue();
        }

        /// <summary>
        /// Chooses the text by type and falls back to the raw Value when a date or time fails to
        /// parse.
        /// </summary>
        public string GetAnswerText(IDateTimeFormatter dateTimeFormatter) {
            if (!Value.HasValue())
                return string.Empty;

            DateTime dtValue;
            // A task value is pipe-separated and its text is the third segment: "a|b|c" gives "c",
            // while "a|b" gives an empty string.
            if (Type == FormElementType.FormTask)
            {
                var splits = Value.Split('|');
                if (splits.Length <= 2)
                    return string.Empty;
                
                return splits[2];
            }
                
        
            // Date-times are converted to UTC before formatting.
            if (Type == FormElementType.DateTime && DateTime.TryParse(Value, out dtValue))
                return dateTimeFormatter.ToShortDateTime(dtValue.ToUniversalTime(), true);
                
            if (Type == FormElementType.Time)
            {
                // The stripped string is written back into Value, so calling this changes the
                // stored answer.
                Value = Value.Replace("Z", string.Empty);
                if (DateTime.TryParse(Value, out dtValue))
                    return dateTimeFormatter.ToShortTime(dtValue);
            }
            if (Type == FormElementType.Date && DateTime.TryParse(Value, out dtValue))
                return dateTimeFormatter.ToShortDate(dtValue);
                
            return Value;
        }
        
        public GeoAddress GetGeoAddress()
        {
            if (Type != FormElementType.GeoPoint || !Value.HasValue())
                return null;

            return GeoUtils.ToGeoAddress(Value);
        }

        /// <summary>
        /// Images keep their position in the media geo part of the value, while other types parse
        /// Value itself.
        /// </summary>
        public GeoPosition GetGeoPosition()
        {
            string geoStr = Value;
            if (Type == FormElementType.Image)
                geoStr = GetFileGeo();
            return GeoUtils.ToGeoPosition(geoStr);
        }
        public string GetFileName()
        {
            if (!Value.HasValue()) return string.Empty;
            if (IsFileAnswer() == false) return string.Empty;
            return Value.GetMediaFileName();
        }

        public string GetFileGeo()
        {
            if (!Value.HasValue()) return string.Empty;
            return Value.GetMediaGeo();
        }

        /// <summary>
        /// Returns the second pipe-separated segment, so "a|b|c" gives "b" and a value with no pipe
        /// gives an empty string.
        /// </summary>
        public string GetTaskId()
        {
            var splits = Value.Split('|');
            if (splits.Length <= 1)
                return string.Empty;

            return splits[1];
        }
    }

    public static class FormEntryUtils
    {
        /// <summary>
        /// Returns the first match in depth-first order; a node is compared before its children are
        /// searched.
        /// </summary>
        public static TAnswer FindAnswerByDataName<TAnswer>(this IEnumerable<TAnswer> answers, string dataname) where TAnswer : FormAnswerBase<TAnswer>
        {
            if (!dataname.HasValue() || answers == null)
                return null;

            foreach (var ea in answers)
            {
                if (ea.Name.FastEqualsIgnoreCase(dataname))
                    return ea;

                if (ea.Answers.HasValues())
                {
                    var subAnswer = ea.Answers.FindAnswerByDataName(dataname);
                    if (subAnswer != null)
                        return subAnswer;
                }
            }

            return null;
        }

        /// <summary>
        /// Appends to the caller's list and does not descend into a matching answer, so same-named
        /// answers nested under a match are not collected.
        /// </summary>
        public static void FindAllAnswersByDataName<TAnswer>(this IEnumerable<TAnswer> answers, string dataname, List<TAnswer> result) where TAnswer : FormAnswerBase<TAnswer>
        {
            if (!dataname.HasValue() || answers == null)
                return;

            foreach (var ea in answers)
            {
                if (ea.Name.FastEqualsIgnoreCase(dataname))
                {
                    result.Add(ea);
                }
                else if (ea.Answers.HasValues())
                {
                    ea.Answers.FindAllAnswersByDataName(dataname, result);
                }
            }
        }
        
        /// <summary>
        /// Pairs each match with its direct container; top-level matches get the parent argument,
        /// null by default.
        /// </summary>
        public static void FindAllAnswersAndParentsByDataName<TAnswer>(this IEnumerable<TAnswer> answers, string dataname, List<(TAnswer, TAnswer)> result, TAnswer parent = null) where TAnswer : FormAnswerBase<TAnswer>
        {
            if (!dataname.HasValue() || answers == null)
                return;

            foreach (var ea in answers)
            {
                if (ea.Name.FastEqualsIgnoreCase(dataname))
                {
                    result.Add((ea, parent));
                }
                else if (ea.Answers.HasValues())
                {
                    ea.Answers.FindAllAnswersAndParentsByDataName(dataname, result, ea);
                }
            }
        }

        /// <summary>
        /// When the first answer that directly contains dataname has the same Name as parent, only
        /// parent's children are searched, so within a repeat the answer from the given instance is
        /// found rather than the first in the tree. Names are compared with ==, so any instance of
        /// that repeat qualifies.
        /// </summary>
        public static TAnswer FindAnswerWithin<TAnswer>(this IEnumerable<TAnswer> answers, string dataname, TAnswer parent) where TAnswer : FormAnswerBase<TAnswer>
        {
            TAnswer value = null;
            if (parent != null)
            {
                FormAnswerBase<TAnswer> spouseParent = answers.FindParentOfDataName(dataname);
                if (spouseParent?.Name == parent.Name)
                {
                    value = parent.Answers.FindAnswerByDataName(dataname);
                }
                else
                {
                    value = answers.FindAnswerByDataName(dataname);
                }
            }
            else
            {
                value = answers.FindAnswerByDataName(dataname);
            }
            
            return value;
        }

        /// <summary>
        /// Checks a node's direct children for the name before descending, so the outermost
        /// container found first wins.
        /// </summary>
        public static TAnswer FindParentOfDataName<TAnswer>(this IEnumerable<TAnswer> answers, string dataname) where TAnswer : FormAnswerBase<TAnswer>
        {
            if (!dataname.HasValue() || answers == null)
                return null;

            foreach (var ea in answers)
            {
                if (ea.Answers != null)
                {
                    if (ea.Answers.Count(a => a.Name.FastEqualsIgnoreCase(dataname)) > 0)
                        return ea;

                    var parent = ea.Answers.FindParentOfDataName(dataname);
                    if (parent != null)
                        return parent;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies every pattern in dictionary order to each non-empty value in the tree, groups
        /// included; later patterns see the output of earlier ones.
        /// </summary>
        public static void Sanitise<TAnswer>(this IEnumerable<TAnswer> answers, Dictionary<Regex, string> escapes) where TAnswer : FormAnswerBase<TAnswer>
        {
            foreach (TAnswer current in answers)
            {
                if (!string.IsNullOrEmpty(current.Value))
                {
                    foreach (KeyValuePair<Regex, string> current2 in escapes)
                    {
                        current.Value = current2.Key.Replace(current.Value, current2.Value);
                    }
                }
                if (current.Answers != null)
                {
                    Sanitise(current.Answers, escapes);
                }
            }
        }
        
        static string _textAnswerFormat = "{0} : {1}";

        /// <summary>
        /// Writes one "Name : text" line per usable field in depth-first order; groups and internal
        /// answers add no line, but their children are still visited.
        /// </summary>
        public static void ToPlainText<TAnswer>(this IEnumerable<TAnswer> answers, IDateTimeFormatter dateTimeFormatter, System.Text.StringBuilder builder) where TAnswer : FormAnswerBase<TAnswer>
        {
            foreach (TAnswer current in answers)
            {
                if (current.IsUsableField())
                {
                    builder.AppendLine(_textAnswerFormat.FormatWith(current.Name, current.GetAnswerText(dateTimeFormatter)));
                }
                if (current.Answers != null)
                {
                    ToPlainText(current.Answers, dateTimeFormatter, builder);
                }
            }
        }
        
        public static bool IsUsableField(this FormElementType elementType) 
            => elementType != FormElementType.Internal && 
               elementType != FormElementType.Group && 
               elementType != FormElementType.RepeatGroup;

        public static bool IsFileElement(this FormElementType elementType)
        {
            return elementType == FormElementType.Image || 
                   elementType == FormElementType.Video || 
                   elementType == FormElementType.Audio || 
                   elementType == FormElementType.File;
        }

        /// <summary>
        /// Returns an empty list for null or empty XML. The root element itself becomes no answer,
        /// only its children, and the top-level list also gets the repeat consistency pass.
        /// </summary>
        public static List<TAnswer> ProcessXmlIntoAnswers<TAnswer>(List<FormElement> elements, string xmlAnswerData, 
            bool includeEmptyAnswers = false, HashSet<string> ignoreAnswers = null)
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            var retval = new List<TAnswer>();
            if(xmlAnswerData.IsNullOrEmpty()) 
                return retval;

            var xanswers = XDocument.Parse(xmlAnswerData);
            foreach(var xelement in xanswers.Root.Elements()) 
                ProcessXmlAnswersRecurse(retval, xelement, elements, includeEmptyAnswers, ignoreAnswers);
            
            EnsureRepeatsAreConsistent(retval, elements);
            
            return retval;
        }

        static void ProcessXmlAnswersRecurse<TAnswer>(this IList<TAnswer> parent, XElement xelement, List<FormElement> elements, 
            bool includeEmptyAnswers = false, HashSet<string> ignoreAnswers = null) 
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            // Elements carrying the attribute named by XFormUtils.JrTemplateXName are skipped
            // together with their whole subtree.
            if (xelement.Attribute(XFormUtils.JrTemplateXName) != null)
                return;
            
            var (ea, element) = CreateAnswer<TAnswer>(xelement.Name.LocalName, xelement.Value, elements);

            // An ignored name drops the answer and everything beneath it.
            if (ignoreAnswers.HasValues() && ignoreAnswers.Contains(ea.Name))
                return;

            // Child elements always force the add, so an answer that is left out has none and
            // returns at the next check without building children.
            if (xelement.HasElements || includeEmptyAnswers || ea.HasValue() || element?.IsDataSourceBindingKey() == true || element is { BoundColIndex: not null })
            {
                parent.Add(ea);
            }
            
            if (!xelement.HasElements)
                return;
            
            ea.Answers = new List<TAnswer>();
            foreach(var sub in xelement.Elements()) 
                ProcessXmlAnswersRecurse(ea.Answers, sub, elements, includeEmptyAnswers, ea.Type.In(FormElementType.RepeatGroup) ? null : ignoreAnswers);
            
            EnsureRepeatsAreConsistent(ea.Answers, elements);
        }

        /// <summary>
        /// Without a matching definition or internal name the answer stays a Group with an empty
        /// value.
        /// </summary>
        static (TAnswer, FormElement) CreateAnswer<TAnswer>(string name, string value, List<FormElement> elements)
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            var ea = new TAnswer
            {
                Name = name,
                Value = string.Empty,
                Type = FormElementType.Group
            };
                    
            // XElement.Value concatenates all descendant text, which is why Group and RepeatGroup
            // answers never store it below.
            value = value?.Trim();
            // Lookup uses string ==, an exact, case-sensitive comparison.
            var element = elements.FirstOrDefault(e => e.Name == name);
            if (element != null)
            {
                ea.Type = element.ElementType;
                ea.IsPersonalData = element.IsPersonalData;
                if (value.HasValue() && !element.ElementType.In(FormElementType.RepeatGroup, FormElementType.Group))
                {
                    ea.Value = value;
                    if (element.ElementType == FormElementType.Time && !ea.Value.IsNullOrEmpty())
                    {
                        ea.Value = value.Replace("Z", string.Empty);
                    }
                    else if (element.ElementType == FormElementType.Decimal && !ea.Value.IsNullOrEmpty())
                    {
                        // A decimal is reformatted unless precision is null, -1, or 0 while the
                        // value already contains a dot. With precision 0, "3.5" stays as written
                        // but "4" is parsed and reformatted; with precision 2, "3.14159" is parsed
                        // and passed to NumberFormatter with 2 as both final arguments.
                        var precision = element.Precision;
                        if (precision.HasValue 
                            && precision != -1 
                            && !(precision == 0 && ea.Value.Contains(".")))
                        {
                            var value1 = ea.Value.ParseDoubleSafe();
                            ea.Value = NumberFormatter.Format(value1, 1, 15, precision.Value, precision.Value);
                        }
                    }
                }
            }
            else if (ea.Name.IsInternal())
            {
                ea.Type = FormElementType.Internal;
                ea.Value = value;
            }

            return (ea, element);
        }

        /// <summary>
        /// For each repeat name among these siblings, gathers the union of child names across its
        /// instances. An instance is removed when its Answers is null or no child has a value or is
        /// a group. Each remaining instance gets an Irrelevant placeholder for every missing name,
        /// appended at the end: instances [a,b] and [a] give the second a placeholder b.
        /// </summary>
        static void EnsureRepeatsAreConsistent<TAnswer>(this List<TAnswer> answers, List<FormElement> elements)
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            foreach (var repeatName in answers.Where(a => a.Type == FormElementType.RepeatGroup).Select(a => a.Name).Distinct().ToList())
            {
                // The union is taken before removals, so names found only in removed instances are
                // still padded into the survivors.
                var answersWithInstName = answers.Where(a => a.Name == repeatName).SelectMany(a => a.Answers?.Select(ans => ans.Name) ?? Enumerable.Empty<string>()).Distinct().ToList();
                foreach (var repeatGroup in answers.Where(a => a.Name == repeatName).ToList())
                {
                    if (!(repeatGroup.Answers?.Any(a => a.Value.HasValue() || a.Type.In(FormElementType.Group, FormElementType.RepeatGroup)) ?? false))
                    {
                        answers.Remove(repeatGroup);
                        continue;
                    }
                    
                    foreach (var missing in answersWithInstName
                                 .Where(n => !repeatGroup.Answers.Any(a => a.Name == n)))
                    {
                        // The placeholder's type comes from the matching definition, or Group when
                        // none matches.
                        var (ea, element) = CreateAnswer<TAnswer>(missing, string.Empty, elements);
                        ea.Irrelevant = true;
                        repeatGroup.Answers.Add(ea);
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the distinct names of leaf answers flagged as personal data.
        /// </summary>
        public static HashSet<string> GetProtectedDataFields<TAnswer>(this List<TAnswer> answers)
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            HashSet<string> protectedFields = new HashSet<string>();
            answers.PopulateProtectedDataFieldsRecurse(protectedFields);
            return protectedFields;
        }
        
        static void PopulateProtectedDataFieldsRecurse<TAnswer>(this List<TAnswer> answers, HashSet<string> protectedFields)
            where TAnswer : FormAnswerBase<TAnswer>, new()
        {
            answers.ForEach(a =>
            {
                // A node with children is not checked itself; only leaves add names.
                if ((a.Answers != null) && (a.Answers.Count > 0))
                {
                    a.Answers.PopulateProtectedDataFieldsRecurse(protectedFields);
                    return;
                }
                if (a.IsPersonalData == true)
                {
                    protectedFields.Add(a.Name);
                }
            });
        }
    
    }
}
