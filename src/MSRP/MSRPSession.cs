/*
 * Stores a session's local and remote URIs and message ID from the constructor, with a map of
 * transaction states.
 */
using System;
using System.Collections.Generic;

namespace NorroRel.TRAMP.MSRP
{
    class MSRPSession
    {
        public Uri localUri = null;
        public Uri remoteUri = null;
        public string messageID = null;
        /// <summary>
        /// Starts empty; Dictionary.Add throws on a repeated key, while the indexer overwrites the
        /// existing state.
        /// </summary>
        public Dictionary<string, string> transactionStates = new Dictionary<string, string>(); // Base64 hash, state


        public MSRPSession(Uri localUri, Uri remoteUri, string messageID)
        {
            this.localUri = localUri;
            this.remoteUri = remoteUri;
            this.messageID = messageID;
        }
    }
}
