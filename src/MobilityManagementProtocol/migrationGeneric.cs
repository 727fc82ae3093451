using NorroRel.TRAMP.Negotiation;
using NorroRel.TRAMP.SIP;
using NorroRel.TRAMP.Persistence;
using NorroRel.TRAMP.Logger;
using NorroRel.TRAMP.Transport;
using NorroRel.TRAMP.IntegrityAndConfidentialityProtocol;
using NorroRel.TRAMP.Library;

namespace NorroRel.TRAMP.MobilityManagementProtocol
{
} // end of the NorroRel.TRAMP.MobilityManagementProtocol namespace
