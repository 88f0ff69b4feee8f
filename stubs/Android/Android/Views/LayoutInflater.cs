// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
    /// <summary>
    /// Builds view trees from the app's layout files (Resources/layout/NAME.xml, NAME from the app's Resource.Layout).
    /// An element names a view type: a simple name is looked up in Android.Widget, Android.Views, Android.Webkit; a
    /// dotted name is a full type name in any loaded assembly (the app's own views). Each is made with its
    /// (Context, IAttributeSet) or (Context) constructor. Understood attributes: android:id (@+id/NAME through the
    /// app's Resource.Id), layout_width/height, layout_margin*, layout_weight, layout_gravity, padding*, orientation,
    /// gravity, text, hint, textSize, textColor, tag, visibility, enabled, focusable, clickable, background, src,
    /// checked, singleLine, maxLines, contentDescription, inputType (password); &lt;include&gt; and &lt;merge&gt;.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        const string AndroidNs = "http://schemas.android.com/apk/res/android";
        static readonly string[] Prefixes = { "Android.Widget.", "Android.Views.", "Android.Webkit." };
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        readonly Context context;

        protected LayoutInflater(Context context)
        {
            this.context = context;
        }

        internal LayoutInflater() : this(Android.App.Application.Context)
        {
        }

        public Context Context => context;

        /// <summary>
        /// A null context falls back to the application context, and each call makes a new
        /// inflater. Android instead fetches the inflater service from the given context and fails
        /// on a null context.
        /// </summary>
        public static LayoutInflater From(Context context) => new LayoutInflater(context ?? Android.App.Application.Context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>Inflates the layout; with a root, the layout's own layout_* attributes apply and, when attaching, the tree is added to the root (which is returned).</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            // The layout is read as a plain XML file found through AppResources, unlike Android,
            // which parses compiled binary XML from the app's resources; a missing layout still
            // throws Resources.NotFoundException.
            var file = AppResources.FindLayoutFile(resource)
                ?? throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resource.ToString("x") + " (layout "
                    + (AppResources.GetName("Layout", resource) ?? "?") + ": no file in " + Path.Combine(AppResources.Directory, "layout") + ")");
            var doc = XDocument.Load(file);
            var element = doc.Root;
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                InflateChildren(element, root);
                return root;
            }
            var view = CreateView(element, root);
            if (root != null)
            {
                var lp = MakeLayoutParams(element, root);
                if (attachToRoot)
                    root.AddView(view, lp);
                else
                    view.LayoutParameters = lp;
            }
            return attachToRoot && root != null ? root : view;
        }

        View CreateView(XElement element, ViewGroup parent)
        {
            var name = element.Name.LocalName;
            if (name == "view")
                name = (string)element.Attribute("class") ?? throw new InflateException("<view> without class");
            var type = FindViewType(name) ?? throw new InflateException("Binary XML: Error inflating class " + name);
            var attrs = new XmlAttributeSet(element);
            View view = null;
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Non-public constructors are accepted here, and a view without a (Context,
            // IAttributeSet) constructor is made with its (Context) one. Android needs the public
            // two-argument constructor.
            var withAttrs = type.GetConstructor(any, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
            try
            {
                if (withAttrs != null)
                    view = (View)withAttrs.Invoke(new object[] { context, attrs });
                else
                {
                    var plain = type.GetConstructor(any, null, new[] { typeof(Context) }, null)
                        ?? throw new InflateException("Binary XML: Error inflating class " + name + " (no (Context) constructor)");
                    view = (View)plain.Invoke(new object[] { context });
                }
            }
            catch (TargetInvocationException e)
            {
                throw new InflateException("Binary XML: Error inflating class " + name + ": " + e.InnerException?.Message, e.InnerException);
            }
            Apply(element, view);
            if (view is ViewGroup group)
                InflateChildren(element, group);
            view.FinishInflate();
            return view;
        }

        void InflateChildren(XElement element, ViewGroup parent)
        {
            foreach (var child in element.Elements())
            {
                var local = child.Name.LocalName;
                if (local == "requestFocus")
                {
                    parent.RequestFocus();
                    continue;
                }
                if (local == "include")
                {
                    var layout = (string)child.Attribute("layout");
                    var id = AppResources.GetId("Layout", ResourceName(layout));
                    var included = Inflate(id, parent, false);
                    var idAttr = Attr(child, "id");
                    if (idAttr != null)
                        included.Id = ParseId(idAttr);
                    if (Attr(child, "layout_width") != null && Attr(child, "layout_height") != null)
                        included.LayoutParameters = MakeLayoutParams(child, parent);
                    parent.AddView(included, included.LayoutParameters);
                    continue;
                }
                var view = CreateView(child, parent);
                parent.AddView(view, MakeLayoutParams(child, parent));
            }
        }

        /// <summary>The view type for an element name: an Android widget by simple name, or any loaded type by full name.</summary>
        internal static Type FindViewType(string name)
        {
            lock (typeCache)
            {
                if (typeCache.TryGetValue(name, out var cached))
                    return cached;
                Type found = null;
                var candidates = name.Contains('.') ? new[] { name } : Prefixes.Select(p => p + name).ToArray();
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
                foreach (var full in candidates)
                {
                    foreach (var a in assemblies)
                    {
                        var t = a.GetType(full, false, false);
                        if (t != null && typeof(View).IsAssignableFrom(t))
                        {
                            found = t;
                            break;
                        }
                    }
                    if (found != null)
                        break;
                }
                if (found == null && name.Contains('.'))
                    foreach (var a in assemblies)
                    {
                        Type[] types;
                        try { types = a.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                        found = types.FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
                        if (found != null)
                            break;
                    }
                if (found != null)
                    typeCache[name] = found;
                return found;
            }
        }

        static string Attr(XElement e, string name) => (string)e.Attribute(XName.Get(name, AndroidNs));

        static string ResourceName(string reference)
        {
            if (reference == null)
                return null;
            var slash = reference.IndexOf('/');
            return slash >= 0 ? reference.Substring(slash + 1) : reference;
        }

        static int ParseId(string value)
        {
            if (value.StartsWith("@android:id/"))
            {
                var f = typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => string.Equals(x.Name, value.Substring(12).Replace("_", ""), StringComparison.OrdinalIgnoreCase));
                return f == null ? View.NoId : (int)f.GetValue(null);
            }
            return AppResources.GetOrCreateViewId(ResourceName(value));
        }

        /// <summary>A dimension in pixels: NNdp/dip, NNsp, NNpx, NNpt, NNin, NNmm; match_parent/fill_parent -1, wrap_content -2.</summary>
        internal static int ParseDimension(string value, int fallback)
        {
            if (string.IsNullOrEmpty(value))
                return fallback;
            switch (value)
            {
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
            }
            var px = ParseSize(value);
            return px.HasValue ? (int)Math.Round(px.Value) : fallback;
        }

        internal static float? ParseSize(string value)
        {
            var units = new (string, ComplexUnitType)[] { ("dip", ComplexUnitType.Dip), ("dp", ComplexUnitType.Dip), ("sp", ComplexUnitType.Sp), ("px", ComplexUnitType.Px), ("pt", ComplexUnitType.Pt), ("in", ComplexUnitType.In), ("mm", ComplexUnitType.Mm) };
            var metrics = new DisplayMetrics();
            Host.FillMetrics(metrics);
            foreach (var (suffix, unit) in units)
                if (value.EndsWith(suffix) && float.TryParse(value.Substring(0, value.Length - suffix.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    return TypedValue.ApplyDimension(unit, n, metrics);
            // A number without a unit is taken as pixels here, whereas Android's resource compiler
            // rejects a dimension that has no unit.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var plain) ? plain : (float?)null;
        }

        static GravityFlags ParseGravity(string value)
        {
            GravityFlags g = GravityFlags.NoGravity;
            foreach (var part in value.Split('|'))
                switch (part.Trim())
                {
                    case "center": g |= GravityFlags.Center; break;
                    case "center_horizontal": g |= GravityFlags.CenterHorizontal; break;
                    case "center_vertical": g |= GravityFlags.CenterVertical; break;
                    case "left": g |= GravityFlags.Left; break;
                    case "right": g |= GravityFlags.Right; break;
                    case "top": g |= GravityFlags.Top; break;
                    case "bottom": g |= GravityFlags.Bottom; break;
                    case "start": g |= GravityFlags.Start; break;
                    case "end": g |= GravityFlags.End; break;
                    case "fill": g |= GravityFlags.Fill; break;
                    case "fill_horizontal": g |= GravityFlags.FillHorizontal; break;
                    case "fill_vertical": g |= GravityFlags.FillVertical; break;
                }
            return g;
        }

        static bool? ParseBool(string value) => value == null ? (bool?)null : value == "true";

        static string ResolveString(string value)
        {
            if (value == null || !value.StartsWith("@string/"))
                return value?.Replace("\\n", "\n").Replace("\n", "\n");
            // An unknown @string/ name leaves the reference text itself in place, unlike Android,
            // where the layout fails to build.
            return AppStrings.Get(value.Substring(8)) ?? value;
        }

        static ViewGroup.LayoutParams MakeLayoutParams(XElement e, ViewGroup parent)
        {
            // A missing layout_width or layout_height defaults to wrap_content, unlike Android,
            // which throws when a child lacks either. The parent only converts the
            // MarginLayoutParams built here, instead of reading the attributes itself.
            var lp = new ViewGroup.MarginLayoutParams(
                ParseDimension(Attr(e, "layout_width"), ViewGroup.LayoutParams.WrapContent),
                ParseDimension(Attr(e, "layout_height"), ViewGroup.LayoutParams.WrapContent));
            int all = ParseDimension(Attr(e, "layout_margin"), 0);
            int h = ParseDimension(Attr(e, "layout_marginHorizontal"), all);
            int v = ParseDimension(Attr(e, "layout_marginVertical"), all);
            lp.SetMargins(
                ParseDimension(Attr(e, "layout_marginLeft") ?? Attr(e, "layout_marginStart"), h),
                ParseDimension(Attr(e, "layout_marginTop"), v),
                ParseDimension(Attr(e, "layout_marginRight") ?? Attr(e, "layout_marginEnd"), h),
                ParseDimension(Attr(e, "layout_marginBottom"), v));
            var result = parent.ConvertLayoutParams(lp);
            var weight = Attr(e, "layout_weight");
            if (result is LinearLayout.LayoutParams llp && weight != null && float.TryParse(weight, NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                llp.Weight = w;
            var gravity = Attr(e, "layout_gravity");
            if (gravity != null)
            {
                if (result is LinearLayout.LayoutParams lg)
                    lg.Gravity = ParseGravity(gravity);
                else if (result is FrameLayout.LayoutParams fg)
                    fg.Gravity = ParseGravity(gravity);
            }
            return result;
        }

        void Apply(XElement e, View view)
        {
            var id = Attr(e, "id");
            if (id != null)
                view.Id = ParseId(id);
            var tag = Attr(e, "tag");
            if (tag != null)
                view.Tag = new Java.Lang.String(ResolveString(tag));
            var desc = Attr(e, "contentDescription");
            if (desc != null)
                view.ContentDescription = ResolveString(desc);
            switch (Attr(e, "visibility"))
            {
                case "invisible": view.Visibility = ViewStates.Invisible; break;
                case "gone": view.Visibility = ViewStates.Gone; break;
            }
            if (ParseBool(Attr(e, "enabled")) is bool enabled)
                view.Enabled = enabled;
            if (ParseBool(Attr(e, "focusable")) is bool focusable)
                view.Focusable = focusable;
            if (ParseBool(Attr(e, "focusableInTouchMode")) is bool fitm)
                view.FocusableInTouchMode = fitm;
            if (ParseBool(Attr(e, "clickable")) is bool clickable)
                view.Clickable = clickable;
            var alpha = Attr(e, "alpha");
            if (alpha != null && float.TryParse(alpha, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
                view.Alpha = a;
            int pad = ParseDimension(Attr(e, "padding"), 0);
            int ph = ParseDimension(Attr(e, "paddingHorizontal"), pad);
            int pv = ParseDimension(Attr(e, "paddingVertical"), pad);
            if (Attr(e, "padding") != null || e.Attributes().Any(x => x.Name.NamespaceName == AndroidNs && x.Name.LocalName.StartsWith("padding")))
                view.SetPadding(
                    ParseDimension(Attr(e, "paddingLeft") ?? Attr(e, "paddingStart"), ph),
                    ParseDimension(Attr(e, "paddingTop"), pv),
                    ParseDimension(Attr(e, "paddingRight") ?? Attr(e, "paddingEnd"), ph),
                    ParseDimension(Attr(e, "paddingBottom"), pv));
            // Only a literal #color or a @drawable/ or @mipmap/ reference is applied; a @color/ or
            // any other reference is skipped, while Android resolves it.
            var background = Attr(e, "background");
            if (background != null)
            {
                if (background.StartsWith("#"))
                    view.SetBackgroundColor(Color.ParseColor(background));
                else if (background.StartsWith("@drawable/") || background.StartsWith("@mipmap/"))
                {
                    var resId = view.Resources.GetIdentifier(background, null, null);
                    if (resId != 0)
                        view.SetBackgroundResource(resId);
                }
            }
            var minHeight = Attr(e, "minHeight");
            if (minHeight != null)
                view.MinimumHeight = ParseDimension(minHeight, 0);
            var minWidth = Attr(e, "minWidth");
            if (minWidth != null)
                view.MinimumWidth = ParseDimension(minWidth, 0);

            if (view is LinearLayout linear)
            {
                if (Attr(e, "orientation") == "vertical")
                    linear.Orientation = Orientation.Vertical;
                var g = Attr(e, "gravity");
                if (g != null)
                    linear.Gravity = ParseGravity(g);
            }
            if (view is TextView text)
            {
                var size = Attr(e, "textSize");
                if (size != null && ParseSize(size) is float px)
                    text.SetTextSize(ComplexUnitType.Px, px);
                var color = Attr(e, "textColor");
                // Only a literal #color is applied; a @color/ reference or a color state list is
                // ignored, unlike Android.
                if (color != null && color.StartsWith("#"))
                    text.SetTextColor(Color.ParseColor(color));
                var g = Attr(e, "gravity");
                if (g != null)
                    text.Gravity = ParseGravity(g);
                var hint = Attr(e, "hint");
                if (hint != null)
                    text.Hint = ResolveString(hint);
                if (ParseBool(Attr(e, "singleLine")) == true)
                    text.SetSingleLine(true);
                var maxLines = Attr(e, "maxLines");
                if (maxLines != null && int.TryParse(maxLines, out var ml))
                    text.SetMaxLines(ml);
                var lines = Attr(e, "lines");
                if (lines != null && int.TryParse(lines, out var ln))
                    text.SetLines(ln);
                var inputType = Attr(e, "inputType");
                if (inputType != null)
                    text.InputType = ParseInputType(inputType);
                if (inputType != null && inputType.Contains("Password") && !inputType.Contains("visiblePassword"))
                    text.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;
                var t = Attr(e, "text");
                if (t != null)
                    text.Text = ResolveString(t);
            }
            if (view is CompoundButton compound && ParseBool(Attr(e, "checked")) is bool isChecked)
                compound.Checked = isChecked;
            if (view is ImageView image)
            {
                var src = Attr(e, "src");
                if (src != null && (src.StartsWith("@drawable/") || src.StartsWith("@mipmap/")))
                {
                    var resId = view.Resources.GetIdentifier(src, null, null);
                    if (resId != 0)
                        image.SetImageResource(resId);
                }
            }
        }

        /// <summary>
        /// Unknown inputType names are skipped silently here, where Android's resource compiler
        /// rejects a flag name it does not know.
        /// </summary>
        static Android.Text.InputTypes ParseInputType(string value)
        {
            var result = Android.Text.InputTypes.Null;
            foreach (var part in value.Split('|'))
                switch (part.Trim())
                {
                    case "text": result |= Android.Text.InputTypes.ClassText; break;
                    case "textPassword": result |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword; break;
                    case "textVisiblePassword": result |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword; break;
                    case "textEmailAddress": result |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress; break;
                    case "textMultiLine": result |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagMultiLine; break;
                    case "number": result |= Android.Text.InputTypes.ClassNumber; break;
                    case "numberDecimal": result |= Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal; break;
                    case "numberSigned": result |= Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned; break;
                    case "phone": result |= Android.Text.InputTypes.ClassPhone; break;
                    case "date": result |= Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate; break;
                    case "time": result |= Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationTime; break;
                    case "datetime": result |= Android.Text.InputTypes.ClassDatetime; break;
                }
            return result;
        }

        /// <summary>The attributes of one layout element (android: ones by their plain name).</summary>
        sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
        {
            readonly XAttribute[] attributes;

            public XmlAttributeSet(XElement e)
            {
                attributes = e.Attributes().Where(x => !x.IsNamespaceDeclaration).ToArray();
            }

            public int AttributeCount => attributes.Length;

            public string GetAttributeName(int index) => attributes[index].Name.LocalName;

            public string GetAttributeValue(int index) => attributes[index].Value;

            public string GetAttributeValue(string namespaceUri, string name)
            {
                return attributes.FirstOrDefault(x => x.Name.LocalName == name && (namespaceUri == null || x.Name.NamespaceName == namespaceUri))?.Value;
            }
        }
    }
}
