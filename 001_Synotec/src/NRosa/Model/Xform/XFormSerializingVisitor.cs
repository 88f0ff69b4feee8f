using System;
using System.Linq;
using System.Xml.Linq;
using NRosa.Core.Model.Instance;
using NRosa.Xform.Util;

namespace NRosa.Model.Xform
{
    /// <summary>
    /// Writes an instance (or the part a submission reference names) as XML: one element per
    /// node with its attributes, leaves holding XFormAnswerDataSerializer's text. The same XML
    /// is the saved instance, read back by XFormParser.RestoreDataModel, and the submission.
    /// Repeat templates are kept, marked with jr:template. Every other node goes through the
    /// virtual SerializeNode, so a subclass sees each answer.
    /// </summary>
    public class XFormSerializingVisitor
    {
        /// <summary>
        /// Instance attribute that keeps a node (and its subtree) out of the remembered-answers
        /// copy.
        /// </summary>
        private const string ExcludeFromRememberAnswersAttr = "excludeFromRememberAnswers";

        public XFormSerializingVisitor()
        {
        }

        /// <summary>
        /// XML text of the instance, or of the node the reference resolves to (the whole instance
        /// when it has no TreeRef, as for "/", or does not resolve). rememberedOnly leaves out the
        /// nodes excluded from remembered answers. Empty when nothing is written.
        /// </summary>
        public virtual string GetSubmissionXml(FormInstance instance, XPathReference r, bool rememberedOnly)
        {
            TreeElement start = null;
            if (r?.TreeRef != null)
            {
                start = instance.ResolveReference(r.TreeRef);
            }
            start = start ?? instance.GetRoot();

            XElement root = SerializeNode(start, rememberedOnly);
            if (root == null)
            {
                return string.Empty;
            }

            XName template = XFormUtils.JrTemplateXName;
            if (template != null && template.Namespace != XNamespace.None &&
                root.DescendantsAndSelf().Any(e => e.Attribute(template) != null))
            {
                root.SetAttributeValue(XNamespace.Xmlns + "jr", template.NamespaceName);
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The element for one node and, through this same virtual method, its children; null
        /// for a node that is left out (none, or excluded from remembered answers). A repeat
        /// template is written whole without coming back here, so an override only sees the
        /// real answers.
        /// </summary>
        public virtual XElement SerializeNode(TreeElement node, bool rememberedOnly = false)
        {
            return Serialize(node, rememberedOnly, true);
        }

        private XElement Serialize(TreeElement node, bool rememberedOnly, bool throughOverride)
        {
            if (node == null || (rememberedOnly && IsExcludedFromRememberAnswers(node)))
            {
                return null;
            }

            var element = new XElement(LocalName(node.Name));
            foreach (TreeElement attr in node.Attributes)
            {
                string text = XFormAnswerDataSerializer.SerializeAnswerData(attr.GetValue());
                if (text != null)
                {
                    XNamespace ns = attr.Namespace ?? string.Empty;
                    element.SetAttributeValue(ns + LocalName(attr.Name), text);
                }
            }
            if (node.IsTemplate && XFormUtils.JrTemplateXName != null)
            {
                element.SetAttributeValue(XFormUtils.JrTemplateXName, string.Empty);
            }

            if (node.IsLeaf())
            {
                string text = XFormAnswerDataSerializer.SerializeAnswerData(node.GetValue());
                if (!string.IsNullOrEmpty(text))
                {
                    element.Value = text;
                }
            }
            else
            {
                for (int i = 0; i < node.GetNumChildren(); i++)
                {
                    TreeElement childNode = node.GetChildAt(i);
                    XElement child = throughOverride && !childNode.IsTemplate
                        ? SerializeNode(childNode, rememberedOnly)
                        : Serialize(childNode, rememberedOnly, false);
                    if (child != null)
                    {
                        element.Add(child);
                    }
                }
            }
            return element;
        }

        private static bool IsExcludedFromRememberAnswers(TreeElement node)
        {
            string flag = node.GetAttributeValue(null, ExcludeFromRememberAnswersAttr);
            return flag != null && (flag.Equals("true", StringComparison.OrdinalIgnoreCase) || flag == "1");
        }

        /// <summary>
        /// The name without any prefix ("orx:meta" is written as "meta").
        /// </summary>
        private static string LocalName(string name)
        {
            int colon = name.IndexOf(':');
            return colon < 0 ? name : name.Substring(colon + 1);
        }
    }
}
