using System;

namespace IxdeTor
{
    /// <summary>Eén tool-zip: pad, soort en versie.</summary>
    public sealed class ToolZip
    {
        public string Path, Kind;
        public Version Version;
        /// <summary>
        /// File name part of Path, for example "tools\a.zip" gives "a.zip".
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path);
    }
}
