namespace OpenPop.Pop3
{
    /// <summary>
    /// The different types of authentication methods the POP3 can use.
    /// </summary>
    public enum AuthenticationMethod
    {
        /// <summary>
        /// Use Username and Password in plain text to authenticate with the POP3 server
        /// </summary>
        UsernameAndPassword,

        /// <summary>
        /// Use Authenticated Post Office Protocol (APOP) to authenticate the POP3 server
        /// </summary>
        APOP,

        /// <summary>
        /// Try first with APOP to authenticate and fall back to plain text authentication
        /// if APOP is not supported.
        /// </summary>
        TryBoth
    }
}
