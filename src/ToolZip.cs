/*
 * Describes a tool archive file: its path, kind and version, and Name gives its file name.
 */
using System;
using System.IO;

namespace IxdeTor
{
    public sealed class ToolZip
    {
        public string Path;
        public string Kind;
        public Version Version;
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
    }
}
