/*
 * Defines an exception for XPath errors, plus a string extension that rewrites internal field-name
 * suffixes into bracketed ordinals for display.
 */
using System.Text.RegularExpressions;
using Synotec.Common.Utils;

namespace NRosa.Xpath
{
    public class XPathException : System.Exception
    {
        public XPathException() {
        }

        /// <summary>
        /// Every "/data/" is removed from the message, so "/data/age" becomes "age".
        /// </summary>
        public XPathException(string message) : base(message.Replace("/data/", string.Empty)) {
        }
    }
    public static class XPathExceptionExtensions
    {
        public static string CleanFieldName(this string fieldName) {
            // Null or empty names are returned unchanged.
            if( string.IsNullOrEmpty(fieldName) ) {
                return fieldName;
            }

            // Replace internal field name siffixes eg.: iReFfIeLdNaMe.25 -> iReFfIeLdNaMe[25]
            // 25 will be the item ordinal (1 based)
            return FormulaUtils.InternalSuffixRegex.Replace(
                fieldName,
                (Match m) => {
                    string ordinal = m.Groups[1].Value;
                    return "[" + ordinal + "]";
                }
            );
        }
    }
}
