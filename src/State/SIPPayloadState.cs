/*
 * Carries a negotiation step's dialog, transaction, body bytes with length, and received response
 * kind between the SIP layers.
 */
using System;

using NorroRel.TRAMP.SIP;

namespace NorroRel.TRAMP.State
{
    class SIPPayloadState
    {
        public enum receivedResponseType { OK, BADREQUEST, NOTACCEPTABLEHERE, NOTFOUND };

        public SIPDialog dialog;
        public SIPTransaction transaction;
        public byte[] content;
        public Int32 contentLength;
        public receivedResponseType rType;
    }
}
