using System.Xml;
using System.Xml.Linq;
using NRosa.Core.Model;
using NRosa.Model.Xform;
using NRosa.Xform.Parse;
using NRosa.Xpath;
using Synotec.Common;

namespace NRosa.Xform.Util
{
    /// <summary>
    /// Entry points for reading forms and instances.
    /// </summary>
    public class XFormUtils
    {
        public const string JavaRosaNamespace = "http://openrosa.org/javarosa";

        /// <summary>
        /// The jr:template attribute that marks the template of a repeat in an instance.
        /// </summary>
        public static readonly XName JrTemplateXName = XName.Get("template", JavaRosaNamespace);

        /// <summary>
        /// Reads an XForm into a form definition. sources are the stored lists the form's
        /// questions may use (by list id); the last argument is not used. The text's encoding is
        /// taken from its byte order mark (the app stores text files as UTF-16 while layouts
        /// declare utf-8), UTF-8 without one.
        /// </summary>
        public static FormDef GetFormFromInputStream(Stream s, Dictionary<string, IDataSource> sources, bool b)
        {
            XDocument doc;
            try
            {
                using (var reader = new StreamReader(s, System.Text.Encoding.UTF8, true, 4096, true))
                {
                    doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                }
            }
            catch (XmlException e)
            {
                throw new XFormParseException("The form definition is not valid XML: " + e.Message, e);
            }
            return new XFormParser(doc, sources).Parse();
        }

        /// <summary>
        /// A copy of the instance with the named parameters as values: each parameter whose key is
        /// the name of an instance node (not a repeat template) fills the first such node.
        /// </summary>
        public static XElement LoadInstanceWithFieldParams(XElement instanceRoot, List<KeyValue> fieldParams)
        {
            var copy = new XElement(instanceRoot);
            if (fieldParams == null)
            {
                return copy;
            }
            foreach (KeyValue param in fieldParams)
            {
                if (string.IsNullOrEmpty(param?.Key))
                {
                    continue;
                }
                XElement field = copy.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == param.Key && !e.HasElements
                        && !e.AncestorsAndSelf().Any(a => a.Attribute(JrTemplateXName) != null));
                if (field != null)
                {
                    field.Value = param.Val ?? string.Empty;
                }
            }
            return copy;
        }

        /// <summary>
        /// The error to show for a formula of a field that cannot be read (syntax true) or run:
        /// it names the field and the formula, without engine details.
        /// </summary>
        public static Exception GetCleanFormEngineException(XPathReference r, string expr, bool syntax)
        {
            string field = r?.TreeRef?.GetNameLast();
            string where = string.IsNullOrEmpty(field) ? string.Empty : " in field '" + field + "'";
            string what = syntax ? "Invalid or poorly formed formula" : "Formula failed";
            return new XPathException(what + where + ": " + expr);
        }
    }
}
