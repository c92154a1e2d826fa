namespace IxdeTor
{
    /// <summary>
    /// Declaration order fixes the values: Info is 0, through Error at 3. None (4) is what the
    /// window shows when no message stands for the current action.
    /// </summary>
    public enum Level { Info, Ok, Warn, Error, None }
}
