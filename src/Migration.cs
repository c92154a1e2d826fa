using System.Text;

namespace IxdeTor
{
    /// <summary>Hands a folder or file the user gave on to a new command line of the launcher.</summary>
    internal static class Migration
    {
        /// <summary>
        /// One argument quoted so that Windows splits it back as exactly that argument: plain text
        /// stays as it is; otherwise it goes between quotes, with each quote escaped and the
        /// backslashes before a quote, or before the closing quote, doubled.
        /// </summary>
        public static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
