using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace com.sap.nw.nwbc.util
{
    public static class Extensions
    {
        public static bool IsSet(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        public static bool IsSet(this SecureString s)
        {
            return s != null && s.Length > 0;
        }

        public static string AsString(this SecureString s)
        {
            if (s == null)
            {
                return null;
            }

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(s);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public static SecureString AsSecureString(this string s)
        {
            var secure = new SecureString();
            foreach (char c in s ?? "")
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// An unset <paramref name="other"/> matches anything; a set one must be equal, ignoring
        /// case.
        /// </summary>
        public static bool IsEqualOnlyIfSet(this string s, string other)
        {
            return !other.IsSet() || string.Equals(s, other, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool Contains(this string s, string value, StringComparison comparison)
        {
            return s.IndexOf(value, comparison) >= 0;
        }

        /// <summary>
        /// The process that started this one; null when it is gone (its child was handed to init).
        /// </summary>
        public static Process Parent(this Process process)
        {
            string stat = File.ReadAllText("/proc/" + process.Id + "/stat");
            // the fields after the command name, which is in parentheses: state, ppid, ...
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            int parentId = int.Parse(fields[1]);
            if (parentId <= 1)
            {
                return null;
            }

            try
            {
                return Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
