namespace PelreRex
{
    /// <summary>
    /// Info and Error are the severities of a notification; Normal and Detaliat are the levels of
    /// a task (nivel_log).
    /// </summary>
    public enum TipLog
    {
        Info,
        Error,
        Normal,
        Detaliat
    }
}
