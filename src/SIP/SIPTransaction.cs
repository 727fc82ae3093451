namespace NorroRel.TRAMP.SIP
{
    /// <summary>
    /// This class defines the SIP transaction.
    /// </summary>
    class SIPTransaction
    {
        /// <summary>
        /// Holds the full branch value, including the z9hG4bK prefix, copied from the Via line.
        /// </summary>
        string transaction_id;

        /// <summary>
        /// This property is both a getter and setter for the id of a transaction.
        /// </summary>
        public string transactionID
        {
            get { return transaction_id; }
            set { transaction_id = value; }
        }

        /// <summary>
        /// The whole Via line without its CRLF. Responses echo it verbatim.
        /// </summary>
        string via_line;

        /// <summary>
        /// This property is both a getter and setter for the via line inside the SIP header.
        /// </summary>
        public string viaLine
        {
            get { return via_line; }
            set { via_line = value; }
        }

        /// <summary>
        /// Method name as text, such as "BYE". Responses compare it case-insensitively to decide
        /// how to build a 200.
        /// </summary>
        string _method;

        /// <summary>
        /// This property is both a getter and setter for the SIP type used in a transaction.
        /// </summary>
        public string method {
            get { return _method; }
            set { _method = value; }
        }
    }
}
