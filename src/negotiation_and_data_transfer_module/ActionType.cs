using NorroRel.TRAMP.RendezvousProtocol;

namespace NorroRel.TRAMP.negotiation_and_data_transfer_module
{
    /// <summary>
    /// This enumerator holds the values for the action type order that space sends to the underlying transport layer. It can either specify a BIND action, where the Transport instance is set up to listen for connecting clients, or it is a CONNECT action, where the Transport initializes a TCP stack and connects to the specified IP address and port.
    /// </summary>
    public enum ActionType { BIND, CONNECT };
}
