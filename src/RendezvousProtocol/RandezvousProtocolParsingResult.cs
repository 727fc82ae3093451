// XML support
using System.Xml.Serialization;
using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.SIP;
using NorroRel.TRAMP.Transport;

namespace NorroRel.TRAMP.RendezvousProtocol
{
    /// <summary>
    /// The transaction return types.
    /// </summary>
    public enum RandezvousProtocolParsingResult { OK = 0, NOTFOUND = 1 }
} // end of NorroRel.TRAMP.RendezvousProtocol namespace
