/*
 * Gives each kind of value written into pipe command XML its own EncodeForXml extension, so
 * command builders can append any parameter the same way. Strings and secure strings go to
 * ConvertUtils. Numbers, pointers and HRESULT.T values use ToString. Bool and TriStateMode become
 * flag text. URL encoding and decoding are plain static pass-throughs to ConvertUtils.
 */
using Microsoft.Win32;
using com.sap.nw.nwbc.util;
using System;
using System.Security;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.Utils
{
    static class EncodingTools
    {
        public static string EncodeForXml(this string s)
        {
            return com.sap.nw.nwbc.util.ConvertUtils.EncodeForXml(s);
        }

        public static string EncodeForXml(this SecureString s)
        {
            return com.sap.nw.nwbc.util.ConvertUtils.EncodeForXml(s);
        }

        public static string EncodeForXml(this HRESULT.T val)
        {
            return val.ToString();
        }

        /// <summary>
        /// Callers that pass an int, such as a font size or a cast enum, bind here through the
        /// implicit int-to-long conversion.
        /// </summary>
        public static string EncodeForXml(this long val)
        {
            return val.ToString();
        }

        public static string EncodeForXml(this bool val)
        {
            return val ? "1" : "0";
        }

        public static string EncodeForXml(this double val)
        {
            return val.ToString();
        }

        public static string EncodeForXml(this IntPtr val)
        {
            return val.ToString();
        }

        public static string DecodeUrl(string url)
        {
            return com.sap.nw.nwbc.util.ConvertUtils.UrlDecode(url);
        }

        public static string EncodeUrl(string url)
        {
            return com.sap.nw.nwbc.util.ConvertUtils.UrlEncode(url);
        }

      /// <summary>
      /// Off gives "0" and On gives "1"; any other value gives an empty string.
      /// </summary>
      public static string EncodeForXml(this TriStateMode mode)
      {
         switch ( mode )
         {
            case TriStateMode.Off:
               return "0";
            case TriStateMode.On:
               return "1";
            default:
               return "";
        }
      }
    }
}
