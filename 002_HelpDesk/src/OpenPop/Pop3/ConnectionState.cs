using OpenPop.Pop3.Exceptions;

namespace OpenPop.Pop3
{
    /// <summary>
    /// Connecting moves Disconnected to Authorization, a successful login moves it to Transaction,
    /// and Quit or disconnect returns to Disconnected.
    /// </summary>
    internal enum ConnectionState
    {
        /// <summary>
        /// When connection is offline. Will return to this state after a Quit command or
        /// after a Disconnect.
        /// </summary>
        Disconnected,
        /// <summary>
        /// When connection is online and awaiting a connection. Will do nothing until first command is
        /// sent to the POP3 server.
        /// </summary>
        Authorization,
        /// <summary>
        /// When connection is online and authenticated with the POP3 server.
        /// Interaction can occur.
        /// </summary>
        Transaction
    }
}
