using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.settings;
using System.Drawing;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// A UserControl to wrap a ClassicUI Frame.
    /// Inherit from UserControl, DO NOT INHERIT FROM FORM
    /// </summary>
    public class WellavexWrapper : UserControl
    {
        /// <summary>
        /// Size is assigned before InitializeComponent so the control starts with the caller's
        /// size; InitializeComponent sets AutoSizeMode GrowAndShrink, so the size may still be
        /// adjusted afterwards.
        /// </summary>
        public WellavexWrapper(System.Drawing.Size size)
        {
            this.Size = size;

            InitializeComponent();
            // With ResizeRedraw off, resizing does not invalidate the whole control; embedded
            // windows are resized in OnResize instead.
            this.ResizeRedraw = false;
        }

        //=================== zone double buffering resizing ==============
        #region "double buffered resizing"
        private static double __dpiFactor = 1.0;
        protected bool _bInResizingLoop = false;
        /// <summary>
        /// Entering the resizing loop turns on composited double buffering and suspends layout;
        /// leaving it turns buffering off and resumes layout. A container passes the state on to
        /// its direct WellavexWrapper children.
        /// </summary>
        public virtual bool InResizingLoop
        {
            get { return _bInResizingLoop; }
            set
            {
                // Setting the same value twice does nothing, so SuspendLayout and ResumeLayout
                // calls stay paired.
                if (_bInResizingLoop != value)
                {
                    _bInResizingLoop = value;

                    EnableDisableDoubleBuffering(value);

                    if (value)
                    {
                        SuspendLayout();
                    }
                    else
                    {
                        ResumeLayout(true);
                    }
                    if (_isContainerControl)
                    {
                        foreach (var ctrl in this.Controls)
                            if (ctrl is WellavexWrapper)
                                (ctrl as WellavexWrapper).InResizingLoop = value;
                    }
                }
            }
        }
        /// <summary>
        /// Only when this is true are child wrappers kept in step with InResizingLoop.
        /// </summary>
        protected bool _isContainerControl = false;
        // Applies styles on the control for double buffering
        private bool _enableFormLevelDoubleBuffering = false;
        // CreateParams propertyy is used to turn on or off formlevel Double Buffering.
        private int originalExStyle = -1;
        /// <summary>
        /// Called again on every UpdateStyles, so toggling the double-buffering flag rebuilds the
        /// extended style.
        /// </summary>
        protected override CreateParams CreateParams 
        {
            get 
            {
                // The first extended style from the base class is saved so that turning buffering
                // off restores it exactly rather than only clearing one bit.
                if (originalExStyle == -1) 
                {
                    originalExStyle = base.CreateParams.ExStyle;
                }
                CreateParams cp = base.CreateParams; 
                cp.Caption = "WellavexWrapper";
                // Horizontal and vertical redraw class styles repaint the whole client area
                // whenever the width or height changes.
                cp.ClassStyle = cp.ClassStyle | 3; // 0x0003: CS_VREDRAW | CS_HREDRAW                                                   
                if (_enableFormLevelDoubleBuffering)
                {
                    cp.ExStyle |= 0x02000000;    // WS_EX_COMPOSITED 
                }
                else
                {
                    cp.ExStyle = originalExStyle;
                }
                return cp; 
            } 
        }
        // Turn on or off double buffering at runtime. 
        public void EnableDisableDoubleBuffering(bool enable)
        {
            // Set the value of the double-buffering style bits to the specified value. 
            _enableFormLevelDoubleBuffering = enable;
            // UpdateStyles reads CreateParams again, so the new flag takes effect on the existing
            // window handle.
            UpdateStyles();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Name = "WellavexWrapper";
        }

        protected bool IsStatusBarVisible = false;   // to be set when the wrapper gets created
        protected int StatusBarHeight;

        static void LogSize(IntPtr hwndChild, string title)
        {
            // Returns before any native call unless verbose tracing is on, because this runs for
            // every child on every resize.
            if (LogInfrastructure.TraceLevel < TraceLevels.Verbose) return;

            Log.Verbose(title);
            if (hwndChild != IntPtr.Zero)
            {
                var rc = Native.GetWindowRect(hwndChild);
                Log.Verbose("\tChild: hwnd=", hwndChild.ToString("X"), ", current size=", new System.Drawing.Size(rc.Width, rc.Height));
            }
            else
            {
                Log.Verbose("\tChild is NULL");
            }
        }
        // Returns the first child window of this control
        public IntPtr WellaVexHandle  // to be used by the 'container'.. when displaying the session.
        {
            get
            {
                return Native.GetWindow(this.Handle, Native.GetWindowCmd.GW_CHILD);
            }
        }
        /// <summary>
        /// Scales a length given in 96-DPI units to device pixels for this window's monitor, e.g.
        /// 22 at 144 DPI gives 22 * 1.5 = 33. The factor is static and keeps the last value read,
        /// and starts at 1.0.
        /// </summary>
        public int ToDevicePixels(double wpfLength)
        {
            if (Handle != IntPtr.Zero)
                __dpiFactor = Native.GetDpiForWindow(Handle) / 96.0;
            return (int)Math.Round(wpfLength * __dpiFactor);
        }
        public void ResizeChildren()
        {
            // use System.Windows.Forms.Control.Handle to get the handle for the Form which is parent handle for visible child handle

            IntPtr hChild = Native.GetWindow(this.Handle, Native.GetWindowCmd.GW_CHILD);
            // No embedded window yet, so there is nothing to resize.
            if (hChild == IntPtr.Zero) return;

            Size szFormNew = this.Size;
            Native.RECT rcChild = Native.GetWindowRect(hChild);
            int statusBarHeightInDevicePixels = ToDevicePixels(StatusBarHeight);
            // The status bar counts as present when the height gap between wrapper and child
            // equals its scaled height, allowing a difference of one pixel for rounding. For
            // example, a wrapper height of 600, a child height of 567 and a status bar of 33
            // pixels pass the test.
            bool containsStatusBar = IsStatusBarVisible && Math.Abs(Math.Abs(szFormNew.Height - rcChild.Height) - statusBarHeightInDevicePixels) <= 1;

            // Skips the resize when the child already fits exactly, or when it matches the width
            // and leaves room for the status bar. This avoids repeated resizes while the size is
            // unchanged.
            if ((rcChild.Width == szFormNew.Width && rcChild.Height == szFormNew.Height) ||
                (containsStatusBar && rcChild.Width == szFormNew.Width))
                return;

            using (new Footprint())
            {
                Log.Verbose("WellavexWrapper: hwnd=", this.Handle.ToString("X"), ", new size=", szFormNew);

                // resize all windows in the chain
                int index = 0;
                while (hChild != IntPtr.Zero)
                {
                    LogSize(hChild, "Resizing child #" + index);

                    // Every sibling in the chain is set to the full wrapper size at 0,0. The
                    // asynchronous flag keeps this thread from blocking when the window belongs to
                    // another thread or process.
                    Native.SetWindowPos(hChild, new IntPtr(-2),
                        0, 0, szFormNew.Width, szFormNew.Height,
                        Native.SWP.SWP_NOACTIVATE | Native.SWP.SWP_NOZORDER | Native.SWP.SWP_ASYNCWINDOWPOS);

                    hChild = Native.GetWindow(hChild, Native.GetWindowCmd.GW_HWNDNEXT);
                    ++index;
                }
            }
        }

        /// <summary>
        /// A resize can arrive during teardown, and reading Handle on a disposed control would
        /// fail, so that case is ignored.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (!IsDisposed)
                ResizeChildren();
        }
    }
}
