/*
 * Keeps the identifiers of one SIP dialog as plain strings, each exposed through a get/set
 * property that reads or writes its backing field with no checks, so null or any text is accepted.
 * SIPPayloadState holds an instance in its dialog field, and the negotiation layer passes that
 * state object between the SIP sender and receiver.
 */
namespace NorroRel.TRAMP.SIP
{
    class SIPDialog
    {
        /// <summary>
        /// Tags stay null until a caller sets them; nothing in this class creates them.
        /// </summary>
        private string localTag_;
        private string remoteTag_;
        private string callID_;
        private string cseq_;
        /// <summary>
        /// Sequence numbers are held as text, so a caller must parse them before any arithmetic.
        /// </summary>
        private string localSeqNumber_;
        private string remoteSeqNumber_;
        private string localUri_;
        private string remoteUri_;
        private string remoteTarget_;
        /// <summary>
        /// Defaults to false; nothing sets it.
        /// </summary>
        public bool secure = false;

        public string localTag
        {
            get { return this.localTag_; }
            set { this.localTag_ = value; }
        }
        public string remoteTag
        {
            get { return this.remoteTag_; }
            set { this.remoteTag_ = value; }
        }
        public string callID
        {
            get { return this.callID_; }
            set { this.callID_ = value; }
        }
        public string cseq
        {
            get { return this.cseq_; }
            set { this.cseq_ = value; }
        }
        public string localSeqNumber
        {
            get { return this.localSeqNumber_; }
            set { this.localSeqNumber_ = value; }
        }
        public string remoteSeqNumber
        {
            get { return this.remoteSeqNumber_; }
            set { this.remoteSeqNumber_ = value; }
        }
        public string localUri
        {
            get { return this.localUri_; }
            set { this.localUri_ = value; }
        }
        public string remoteUri
        {
            get { return this.remoteUri_; }
            set { this.remoteUri_ = value; }
        }
        public string remoteTarget
        {
            get { return this.remoteTarget_; }
            set { this.remoteTarget_ = value; }
        }
    }
}
