// The namespaces that the files of src/ use without a using line of their own.
global using FrostbiteFileLib;
global using OodleX;
#if WINDOWS
global using System.Windows;
global using System.Windows.Controls;
#endif
