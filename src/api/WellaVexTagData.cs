namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// One field of a screen to extract: the scripting id with its property, the data element
    /// that converts its value, and the tag the shell knows it by.
    /// </summary>
    public class WellaVexTagData
    {
        public WellaVexTagData()
        {
        }

        public WellaVexTagData(WellaVexTagData other)
        {
            ScriptId = other.ScriptId;
            DataElement = other.DataElement;
            TagId = other.TagId;
        }

        public string ScriptId { get; set; }
        public string DataElement { get; set; }
        public string TagId { get; set; }

        public override string ToString()
        {
            return "tag=" + TagId + ", scriptId=" + ScriptId + ", dataElement=" + DataElement;
        }
    }
}
