using System;

namespace DorvaRa.API.Internal
{
    internal class PathEscaper
    {
        /// <summary>
        /// Percent-encodes every character but letters, digits and "-._~", so any URL becomes one
        /// file name and different URLs stay different.
        /// </summary>
        public static string Escape(string url)
        {
            return Uri.EscapeDataString(url);
        }
    }
}
