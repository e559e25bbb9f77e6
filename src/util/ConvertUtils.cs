using System.Net;
using System.Security;

namespace com.sap.nw.nwbc.util
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Escapes text for an XML element or attribute; null gives an empty string.
        /// </summary>
        public static string EncodeForXml(string s)
        {
            return s == null ? "" : SecurityElement.Escape(s);
        }

        public static string EncodeForXml(SecureString s)
        {
            return EncodeForXml(s.AsString());
        }

        public static string UrlEncode(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string UrlDecode(string s)
        {
            return WebUtility.UrlDecode(s);
        }
    }
}
