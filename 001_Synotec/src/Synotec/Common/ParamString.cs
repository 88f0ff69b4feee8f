using System;

namespace Synotec.Common
{
    /// <summary>
    /// A message format with its arguments, formatted when the text is read through ToString.
    /// </summary>
    public class ParamString
    {
        private readonly string _format;
        private readonly string[] _args;

        public ParamString(string format, params string[] args)
        {
            _format = format ?? string.Empty;
            _args = args ?? Array.Empty<string>();
        }

        /// <summary>
        /// The format with its {0}, {1}... placeholders filled; with no arguments, or when the
        /// format does not fit them, the format as it is.
        /// </summary>
        public override string ToString()
        {
            if (_args.Length == 0)
                return _format;

            try
            {
                return string.Format(_format, _args);
            }
            catch (FormatException)
            {
                return _format;
            }
        }
    }
}
