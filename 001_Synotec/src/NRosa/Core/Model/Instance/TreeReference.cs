using System;
using System.Collections.Generic;
using System.Text;

namespace NRosa.Core.Model.Instance
{
    /// <summary>
    /// A path to a node of the instance: a list of steps, each a node name with a multiplicity.
    /// Multiplicities are zero-based instance numbers, or INDEX_UNBOUND (-1, any instance: the
    /// generic form used by binds) or INDEX_TEMPLATE (-2, the repeat template). An absolute
    /// reference starts at the document ("/data/..."); a relative one first climbs RefLevel levels
    /// from its context (0 = the context itself, 1 = "..").
    /// </summary>
    public class TreeReference
    {
        public const int INDEX_UNBOUND = -1;
        public const int INDEX_TEMPLATE = -2;
        public const int REF_ABSOLUTE = -1;
        public const string NAME_WILDCARD = "*";

        private readonly List<string> _names = new List<string>();
        private readonly List<int> _multiplicities = new List<int>();

        /// <summary>
        /// A relative reference to the context node itself ("."), with no steps.
        /// </summary>
        public TreeReference()
        {
        }

        /// <summary>
        /// The document root ("/"): absolute, no steps. Always a new object, so adding to it never
        /// changes another reference.
        /// </summary>
        public static TreeReference RootRef()
        {
            return new TreeReference { RefLevel = REF_ABSOLUTE };
        }

        /// <summary>
        /// REF_ABSOLUTE for absolute references, otherwise the number of levels to climb from the
        /// context before the steps apply.
        /// </summary>
        public int RefLevel { get; set; }

        public bool IsAbsolute()
        {
            return RefLevel == REF_ABSOLUTE;
        }

        public void Add(string name, int mult)
        {
            _names.Add(name);
            _multiplicities.Add(mult);
        }

        public int Size()
        {
            return _names.Count;
        }

        public string GetName(int i)
        {
            return _names[i];
        }

        public int GetMultiplicity(int i)
        {
            return _multiplicities[i];
        }

        /// <summary>
        /// Zero-based multiplicity of the last step; INDEX_UNBOUND when there is no step.
        /// </summary>
        public int GetMultLast()
        {
            return _multiplicities.Count == 0 ? INDEX_UNBOUND : _multiplicities[_multiplicities.Count - 1];
        }

        public string GetNameLast()
        {
            return _names.Count == 0 ? null : _names[_names.Count - 1];
        }

        public TreeReference Clone()
        {
            var copy = new TreeReference { RefLevel = RefLevel };
            copy._names.AddRange(_names);
            copy._multiplicities.AddRange(_multiplicities);
            return copy;
        }

        /// <summary>
        /// The reference without its last step. For "/" there is no parent (null); a relative
        /// reference with no step gets one more level to climb ("." becomes "..").
        /// </summary>
        public TreeReference GetParentRef()
        {
            if (_names.Count == 0)
            {
                if (IsAbsolute())
                {
                    return null;
                }
                return new TreeReference { RefLevel = RefLevel + 1 };
            }
            var parent = Clone();
            parent._names.RemoveAt(parent._names.Count - 1);
            parent._multiplicities.RemoveAt(parent._multiplicities.Count - 1);
            return parent;
        }

        /// <summary>
        /// The reference made absolute against an absolute context. A relative reference climbs
        /// RefLevel levels from the context and appends its steps. Then, while the names agree with
        /// the context, unbound multiplicities take the context's, so /data/rpt/q in the context
        /// /data/rpt[2]/x gives /data/rpt[2]/q; bound ones are kept. Null when the context is not
        /// absolute or the reference climbs above the root.
        /// </summary>
        public TreeReference Contextualize(TreeReference context)
        {
            if (context == null)
            {
                return IsAbsolute() ? Clone() : null;
            }
            if (!context.IsAbsolute())
            {
                return null;
            }

            TreeReference result;
            if (IsAbsolute())
            {
                result = Clone();
            }
            else
            {
                if (RefLevel > context.Size())
                {
                    return null;
                }
                result = RootRef();
                for (int i = 0; i < context.Size() - RefLevel; i++)
                {
                    result.Add(context._names[i], context._multiplicities[i]);
                }
                for (int i = 0; i < _names.Count; i++)
                {
                    result.Add(_names[i], _multiplicities[i]);
                }
            }

            for (int i = 0; i < result.Size() && i < context.Size(); i++)
            {
                if (result._names[i] != context._names[i])
                {
                    break;
                }
                if (result._multiplicities[i] == INDEX_UNBOUND)
                {
                    result._multiplicities[i] = context._multiplicities[i];
                }
            }
            return result;
        }

        /// <summary>
        /// The same path with every multiplicity unbound: it matches the node in every instance
        /// of the enclosing repeats.
        /// </summary>
        public TreeReference Genericize()
        {
            var generic = Clone();
            for (int i = 0; i < generic._multiplicities.Count; i++)
            {
                generic._multiplicities[i] = INDEX_UNBOUND;
            }
            return generic;
        }

        /// <summary>
        /// True when both references name the same path, whatever the multiplicities.
        /// </summary>
        public bool EqualNames(TreeReference other)
        {
            if (other == null || other.RefLevel != RefLevel || other._names.Count != _names.Count)
            {
                return false;
            }
            for (int i = 0; i < _names.Count; i++)
            {
                if (_names[i] != other._names[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when some step is unbound, so the reference may stand for several nodes.
        /// </summary>
        public bool IsAmbiguous()
        {
            return _multiplicities.Contains(INDEX_UNBOUND);
        }

        /// <summary>
        /// XPath-like text: "/data/rpt[2]/q" (positions one-based, shown only past the first
        /// instance), "[@template]" for templates; relative references start with "./" or "../".
        /// Without predicates only the names are written.
        /// </summary>
        public string ToString(bool includePredicates)
        {
            var sb = new StringBuilder();
            if (IsAbsolute())
            {
                sb.Append('/');
            }
            else if (RefLevel == 0)
            {
                sb.Append("./");
            }
            else
            {
                for (int i = 0; i < RefLevel; i++)
                {
                    sb.Append("../");
                }
            }
            for (int i = 0; i < _names.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('/');
                }
                sb.Append(_names[i]);
                if (includePredicates)
                {
                    int mult = _multiplicities[i];
                    if (mult == INDEX_TEMPLATE)
                    {
                        sb.Append("[@template]");
                    }
                    else if (mult > 0)
                    {
                        sb.Append('[').Append(mult + 1).Append(']');
                    }
                }
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return ToString(true);
        }

        public override bool Equals(object o)
        {
            var other = o as TreeReference;
            if (other == null || !EqualNames(other))
            {
                return false;
            }
            for (int i = 0; i < _multiplicities.Count; i++)
            {
                if (_multiplicities[i] != other._multiplicities[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(RefLevel);
            for (int i = 0; i < _names.Count; i++)
            {
                hash.Add(_names[i]);
                hash.Add(_multiplicities[i]);
            }
            return hash.ToHashCode();
        }
    }
}
