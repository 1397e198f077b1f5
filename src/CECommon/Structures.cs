namespace CECommon.Structures
{
    /// <summary>
    /// The states of a process that are told to the caller's endpoint.
    /// </summary>
    public enum CallbackStates
    {
        ZoneMap,
        Results,
        Failed
    }

    public enum ProgressTypes
    {
        Info,
        Debug
    }

    /// <summary>
    /// One step reported while a process is handled; ProcessId is null where no process is named.
    /// </summary>
    public record ProgressMessage(string Message, int? ProcessId = null, ProgressTypes Type = ProgressTypes.Info);
}
