namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// What the GUI program answers about one session.
    /// </summary>
    public class SessionInfos
    {
        public SessionInfos(string transaction, string title)
        {
            Transaction = transaction;
            Title = title;
        }

        public string Transaction { get; }
        public string Title { get; }
        public string Client { get; set; }
        public string Language { get; set; }
        public string ModeNumber { get; set; }
        /// <summary>
        /// "busy" while the session is in a request, else "idle".
        /// </summary>
        public string Status { get; set; }
        public string SystemId { get; set; }
        public string SystemMessage { get; set; }
        public string User { get; set; }

        public bool IsBusy => Status == "busy";
    }
}
