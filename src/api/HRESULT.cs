namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// Result codes as the GUI program sends them: zero or more is success, negative is failure.
    /// </summary>
    public static class HRESULT
    {
        public enum T
        {
            S_OK = 0
        }

        public static bool SUCCEEDED(T hr)
        {
            return (int)hr >= 0;
        }

        public static bool FAILED(T hr)
        {
            return (int)hr < 0;
        }
    }
}
