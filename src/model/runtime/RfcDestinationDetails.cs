namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The backend system behind an RFC destination, as far as a session's connection needs it.
    /// </summary>
    public class RfcDestinationDetails
    {
        public string SystemId { get; set; }
        public string Client { get; set; }
        public string Language { get; set; }
        public string User { get; set; }
        public bool LoadBalancing { get; set; }
        public string LoadBalancingGroup { get; set; }
        public bool IsSnc { get; set; }
        public string PnameAppl { get; set; }
        public string SncQop { get; set; }
        public string ServerName { get; set; }
        public string RfcDestination { get; set; }
        public string RfcDescription { get; set; }
    }
}
