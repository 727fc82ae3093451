using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.SIP;
using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Transport;

namespace NorroRel.TRAMP.MobilityManagementProtocol
{
} // end of the NorroRel.TRAMP.MobilityManagementProtocol namespace
