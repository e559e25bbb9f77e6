using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.exctractor
{
    /// <summary>
    /// Client of the GUI program's scripting engine. The GUI registers the engine in the running
    /// object table under the name its GetScriptingObject answer gives, and opens it to the holder
    /// of the one-time key of that answer. The engine is reached through COM (late bound): its
    /// sessions ("Sessions", each with "MainWindowHandle"), their elements ("FindById") and the
    /// elements' properties, and its script host ("RunScript", "GetObjectTreeCompressed").
    /// </summary>
    public static class WellavexExtractor
    {
        /// <summary>
        /// Trace ambit of the data extraction.
        /// </summary>
        public class Extraction
        {
        }

        /// <summary>
        /// The engine refuses scripting: the backend's or the GUI's settings switch it off.
        /// </summary>
        public class ServerSettingsException : Exception
        {
            public ServerSettingsException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// One property value read from a screen element; a table column is read as an array.
        /// </summary>
        public class ExtractedValue : ICloneable
        {
            public ExtractedValue(string propertyName, object value)
            {
                PropertyName = propertyName;
                Data = value;
            }

            public string PropertyName { get; }

            public object Data { get; }

            public bool IsDataArray => Data is Array;

            public bool IsEmpty => Data == null || (Data is Array array && array.Length == 0) || Data as string == "";

            public object Clone()
            {
                return new ExtractedValue(PropertyName, Data is Array array ? array.Clone() : Data);
            }

            public override string ToString()
            {
                return Data is Array array ? "[" + string.Join(", ", (IEnumerable<object>)ToObjects(array)) + "]" : Convert.ToString(Data);
            }

            private static List<object> ToObjects(Array array)
            {
                var list = new List<object>();
                foreach (var o in array)
                {
                    list.Add(o);
                }
                return list;
            }
        }

        private const string DefaultProperty = "Text";

        private static object _engine;

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ctx);

        public static void Init(string rotName, SecureString oneTimeKey)
        {
            using (new Footprint<Extraction>())
            {
                Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out var rot));
                Marshal.ThrowExceptionForHR(CreateBindCtx(0, out var ctx));
                rot.EnumRunning(out var monikers);
                var moniker = new IMoniker[1];
                while (monikers.Next(1, moniker, IntPtr.Zero) == 0)
                {
                    moniker[0].GetDisplayName(ctx, null, out string name);
                    if (name == rotName)
                    {
                        rot.GetObject(moniker[0], out object entry);
                        _engine = Invoke(entry, "OpenScriptingEngine", oneTimeKey.AsString());
                        return;
                    }
                }
                Log<Extraction>.Warn("Scripting engine not registered: ", rotName);
            }
        }

        public static void Exit()
        {
            if (_engine != null && Marshal.IsComObject(_engine))
            {
                Marshal.ReleaseComObject(_engine);
            }
            _engine = null;
        }

        /// <summary>
        /// The engine's session whose main window is <paramref name="hwnd"/>; null when none is.
        /// </summary>
        public static object FindSession(IntPtr hwnd)
        {
            if (_engine == null)
            {
                throw new ServerSettingsException("The scripting engine is not available");
            }

            foreach (object session in (IEnumerable)Get(_engine, "Sessions"))
            {
                if (Convert.ToInt64(Get(session, "MainWindowHandle")) == hwnd.ToInt64())
                {
                    if (!Convert.ToBoolean(Get(session, "ScriptingEnabled")))
                    {
                        throw new ServerSettingsException("Scripting is switched off for the session of window " + hwnd);
                    }
                    return session;
                }
            }
            return null;
        }

        public static object RunScript(object session, string text, out object executionInfo, bool promptUser, bool executeAsFunction, object parameters)
        {
            var args = new object[] { text, null, promptUser, executeAsFunction, parameters };
            // a by-reference argument of a late-bound COM call is written back only when marked
            var executionInfoByRef = new ParameterModifier(args.Length);
            executionInfoByRef[1] = true;
            var result = Call(session, "RunScript", BindingFlags.InvokeMethod, args, new[] { executionInfoByRef });
            executionInfo = args[1];
            return result;
        }

        public static string GetObjectTreeCompressed(object session, string rootElementId, string[] includedProperties, string[] excludedElementTypes)
        {
            return (string)Invoke(session, "GetObjectTreeCompressed", rootElementId ?? "", includedProperties, excludedElementTypes);
        }

        /// <summary>
        /// Reads the given properties of one screen element; null when the screen has no such
        /// element.
        /// </summary>
        public static List<ExtractedValue> ReadFieldValues(object session, string fieldId, List<string> propertyNames)
        {
            object element = Invoke(session, "FindById", fieldId, false);
            if (element == null)
            {
                return null;
            }

            var values = new List<ExtractedValue>();
            foreach (var propertyName in propertyNames)
            {
                values.Add(new ExtractedValue(propertyName, Get(element, propertyName)));
            }
            return values;
        }

        /// <summary>
        /// Splits "wnd[0]/usr/txtNAME.Text" into the element id and the property after its last
        /// dot; without a property, the element's Text is meant.
        /// </summary>
        public static void SplitFieldIdAndProperty(string scriptId, ref string fieldId, ref string property)
        {
            int slash = scriptId.LastIndexOf('/');
            int dot = scriptId.LastIndexOf('.');
            if (dot > slash)
            {
                fieldId = scriptId.Substring(0, dot);
                property = scriptId.Substring(dot + 1);
            }
            else
            {
                fieldId = scriptId;
                property = DefaultProperty;
            }
        }

        private static object Get(object target, string property)
        {
            return Call(target, property, BindingFlags.GetProperty, null, null);
        }

        private static object Invoke(object target, string method, params object[] args)
        {
            return Call(target, method, BindingFlags.InvokeMethod, args, null);
        }

        /// <summary>
        /// A late-bound call that throws what the called member threw (such as a COMException),
        /// not the TargetInvocationException around it.
        /// </summary>
        private static object Call(object target, string name, BindingFlags flags, object[] args, ParameterModifier[] modifiers)
        {
            try
            {
                return target.GetType().InvokeMember(name, flags, null, target, args, modifiers, null, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
