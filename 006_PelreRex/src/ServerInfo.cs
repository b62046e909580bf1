namespace PelreRex
{
    /// <summary>
    /// Connection settings of a server; a record, so equal settings group together under Distinct.
    /// </summary>
    public record ServerInfo
    {
        public string Server { get; init; }
        public int Port { get; init; }
        public bool Ssl { get; init; }
        public bool Auth { get; init; }
        public string User { get; init; }
        public string Parola { get; init; }
        public bool IsNexus { get; init; }
        public byte FtpTip { get; init; }
        public byte Tip { get; init; }
        public string CaleCheiePrivata { get; init; }
    }
}
