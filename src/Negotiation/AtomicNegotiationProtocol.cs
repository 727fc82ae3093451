namespace NorroRel.TRAMP.Negotiation
{
    /// <summary>
    /// This enum defines the return states for the decoding and parsing function.
    /// </summary>
    public enum NegotiationAlgorithmResult { OK = 0, BADREQUEST = 1, NOTFOUND = 2, NOTACCEPTABLEHERE = 3 }
    /// <summary>
    /// This enum defines the match types for negotiation algorithm's lookup functions.
    /// </summary>
    public enum ResourceMatchType { MATCH = 0, NOMATCH = 1, SUPPORTED = 2 }

    /// <summary>
    /// This enum defines the types of migrations.
    /// </summary>
    public enum MigrationType { PUSH = 1, PULL = 2 }

} // end of the NorroRel.TRAMP.Negotiation namespace
