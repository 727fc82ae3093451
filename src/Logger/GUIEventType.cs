namespace NorroRel.TRAMP.Logger {
    /// <summary>
    /// This enum holds the types of events that can happen in the Logger.
    /// </summary>
    public enum GUIEventType { WARNING = 1, INFORMATIONAL = 2, SUCCESS = 3, COMMON = 4 }

} // end of the NorroRel.TRAMP.Logger namespace
