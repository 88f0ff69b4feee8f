/*
 * An exception type that wraps a causing exception together with a message.
 */
using System;
using static Android.Graphics.ColorSpace;
using Android.Icu.Text;

namespace Synotec.Mobile.Models
{
    public class DataSourceFilterException : Exception
    {
        /// <summary>
        /// Both arguments go straight to Exception, so InnerException holds the original cause.
        /// </summary>
        public DataSourceFilterException(string message, Exception inner) : base(message, inner)
        {
        }
    }



}
