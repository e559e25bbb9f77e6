namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// The versions agreed with the other end of the pipe once it is connected; see
    /// OnPipeUpAndRunning.
    /// </summary>
    internal interface IProtocolInfo
    {
        /// <summary>
        /// The underlying protocol version.
        /// </summary>
        /// <returns>protocol version.</returns>
        int PipeProtocolVersion { get; }

        /// <summary>
        /// The underlying tool version.
        /// </summary>
        /// <returns>tool version.</returns>
        int PipeProductVersion { get; }
    }
}
