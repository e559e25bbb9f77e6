/*
 * Traces a block at Verbose level. Created in a using statement, an instance logs entry, and its
 * disposal logs the name, any result set meanwhile and the milliseconds since creation. The
 * generic form uses the ambit type's name.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Traces entering a block, and leaving it with its result and duration.
    /// </summary>
    public class Footprint : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private object _result;

        public Footprint(string name = null, params object[] details)
        {
            // Without a name, the name of the calling method, one stack frame up, is used.
            _name = name ?? new StackFrame(1).GetMethod()?.Name;
            Log.Verbose("> ", _name, " ", string.Concat(details ?? new object[0]));
        }

        public void SetResult(object result)
        {
            _result = result;
        }

        public void Dispose()
        {
            Log.Verbose("< ", _name, _result != null ? " = " + _result : "", " (", _watch.ElapsedMilliseconds, " ms)");
        }
    }

    public class Footprint<TAmbit> : Footprint
    {
        public Footprint() : base(typeof(TAmbit).Name)
        {
        }
    }
}
