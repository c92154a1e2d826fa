namespace IxdeTor
{
    /// <summary>
    /// Declaration order fixes the values: Info is 0, through Error at 3.
    /// </summary>
    public enum Level { Info, Ok, Warn, Error }
}
