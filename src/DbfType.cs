/*
 * The field types of the game's databases, as the meta and the table headers number them (EaRows
 * reads 0 as a fixed-width char array, 3 as an integer, 4 as a float, 13 and 14 as strings).
 */
namespace IxdeTor
{
    internal static class DbfType
    {
        public const int String = 0, Int = 3, Float = 4, CompressedString = 13;
    }
}
