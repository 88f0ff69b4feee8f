using System.Text;
using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model
{
    /// <summary>
    /// Reference helpers the form definition needs, built only on TreeReference's basic members
    /// (RootRef, Add, Size, GetNameLast, GetMultLast, GetParentRef). A level is a node name with
    /// its multiplicity: Unbound (-1) in generic references, Template (-2) for repeat templates,
    /// 0.. for concrete nodes. Keys compare references by names only.
    /// </summary>
    internal static class RefUtils
    {
        public const int Unbound = -1;
        public const int Template = -2;

        /// <summary>
        /// The levels of a reference from the root element down; empty for null or "/".
        /// </summary>
        public static List<KeyValuePair<string, int>> Levels(TreeReference r)
        {
            var levels = new List<KeyValuePair<string, int>>();
            while (r != null && r.Size() > 0)
            {
                levels.Insert(0, new KeyValuePair<string, int>(r.GetNameLast(), r.GetMultLast()));
                r = r.GetParentRef();
            }
            return levels;
        }

        public static TreeReference Build(IEnumerable<KeyValuePair<string, int>> levels)
        {
            TreeReference r = TreeReference.RootRef();
            foreach (var level in levels)
            {
                r.Add(level.Key, level.Value);
            }
            return r;
        }

        /// <summary>
        /// Absolute path of names, "/data/grp/q", whatever the multiplicities.
        /// </summary>
        public static string Key(TreeReference r)
        {
            return Key(Levels(r).Select(l => l.Key));
        }

        public static string Key(IEnumerable<string> names)
        {
            var sb = new StringBuilder();
            foreach (var name in names)
            {
                sb.Append('/').Append(name);
            }
            return sb.Length == 0 ? "/" : sb.ToString();
        }

        public static TreeReference Genericize(TreeReference r)
        {
            return r == null ? null : Build(Levels(r).Select(l => new KeyValuePair<string, int>(l.Key, Unbound)));
        }

        /// <summary>
        /// Fills the unbound multiplicities of an absolute reference from a concrete context, level
        /// by level while the names agree (so /data/rpt/q in the context /data/rpt[2]/x gives
        /// /data/rpt[2]/q). Levels past the first differing name stay as they are.
        /// </summary>
        public static TreeReference Contextualize(TreeReference r, TreeReference context)
        {
            if (r == null || context == null)
            {
                return r;
            }
            var levels = Levels(r);
            var ctx = Levels(context);
            for (int i = 0; i < levels.Count && i < ctx.Count; i++)
            {
                if (levels[i].Key != ctx[i].Key)
                {
                    break;
                }
                if (levels[i].Value == Unbound)
                {
                    levels[i] = new KeyValuePair<string, int>(levels[i].Key, ctx[i].Value);
                }
            }
            return Build(levels);
        }

        /// <summary>
        /// True when the names of parent are the first names of child (a reference is its own
        /// parent only when properParent is false).
        /// </summary>
        public static bool IsParentOf(TreeReference parent, TreeReference child, bool properParent)
        {
            var p = Levels(parent);
            var c = Levels(child);
            if (p.Count > c.Count || (properParent && p.Count == c.Count))
            {
                return false;
            }
            for (int i = 0; i < p.Count; i++)
            {
                if (p[i].Key != c[i].Key)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns an instance path into a generic reference. Relative paths are taken from
        /// contextPath; "." and ".." steps are resolved and predicates dropped. Returns null for
        /// anything that is not a plain path.
        /// </summary>
        public static TreeReference FromPath(string path, string contextPath)
        {
            string abs = ResolvePath(path, contextPath);
            if (abs == null)
            {
                return null;
            }
            return Build(abs.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(n => new KeyValuePair<string, int>(n, Unbound)));
        }

        /// <summary>
        /// Absolute, normalised form of a path ("/data/a/b"), or null when it is not a plain path.
        /// </summary>
        public static string ResolvePath(string path, string contextPath)
        {
            if (path == null)
            {
                return null;
            }
            path = StripPredicates(path.Trim());
            if (path.Length == 0)
            {
                return contextPath;
            }
            var names = new List<string>();
            if (!path.StartsWith("/") && contextPath != null)
            {
                names.AddRange(contextPath.Split('/', StringSplitOptions.RemoveEmptyEntries));
            }
            foreach (string step in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                string s = step.Trim();
                if (s == ".")
                {
                    continue;
                }
                if (s == "..")
                {
                    if (names.Count > 0)
                    {
                        names.RemoveAt(names.Count - 1);
                    }
                    continue;
                }
                int colon = s.IndexOf(':');
                if (colon >= 0 && !s.StartsWith("child::"))
                {
                    s = s.Substring(colon + 1);
                }
                else if (s.StartsWith("child::"))
                {
                    s = s.Substring(7);
                }
                if (s.Length == 0 || !IsNameStart(s[0]) || s.Any(c => !IsNameChar(c)))
                {
                    return null;
                }
                names.Add(s);
            }
            return "/" + string.Join("/", names);
        }

        public static bool IsNameStart(char c)
        {
            return char.IsLetter(c) || c == '_';
        }

        public static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.';
        }

        private static string StripPredicates(string path)
        {
            if (path.IndexOf('[') < 0)
            {
                return path;
            }
            var sb = new StringBuilder();
            int depth = 0;
            foreach (char c in path)
            {
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                }
                else if (depth == 0)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
