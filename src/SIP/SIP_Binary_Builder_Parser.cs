using System.Net.Sockets;
// Log output sink
using NorroRel.TRAMP.Logger;
// Negotiation algorithm support
using NorroRel.TRAMP.RendezvousProtocol;
using NorroRel.TRAMP.Negotiation;

namespace NorroRel.TRAMP.SIP
{
    /// <summary>
    /// This enum defines the types of the SIP request messages: INVITE, ACK, BYE.
    /// </summary>
    public enum SIPRequestType { INVITE, ACK, BYE } ;
    /// <summary>
    /// This enum defines the types of responses in SIP messages: 200: OK, 404: Not Found, 488 Not Acceptable Here, 400: Bad Request.
    /// </summary>
    public enum SIPResponseType { TWOHUNDRED, FOURHUNDREDANDFOUR, FOURHUNDREDANDEIGHTYEIGHT, FOURHUNDRED };
} // end of the NorroRel.TRAMP.SIP namespace
