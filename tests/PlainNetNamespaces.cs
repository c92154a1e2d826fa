// WPF namespaces that UI-free files of src/ name in a using line without using any of their
// types: declared empty here, so that those files compile on plain .NET for the tests.
namespace System.Windows { }
namespace System.Windows.Controls { }
namespace System.Windows.Controls.Primitives { }
namespace System.Windows.Documents { }
namespace System.Windows.Input { }
namespace System.Windows.Interop { }
namespace System.Windows.Markup { }
namespace System.Windows.Media { }
namespace System.Windows.Media.Animation { }
namespace System.Windows.Media.Effects { }
namespace System.Windows.Media.Imaging { }
namespace System.Windows.Shapes { }
namespace System.Windows.Shell { }
namespace System.Windows.Threading { }
