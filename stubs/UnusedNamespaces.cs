// Stand-ins for outside libraries that files of src/ name in using lines but take no member
// from (diskutil, BrinemexStyleLibV1, Ookii.Dialogs.Wpf in ModExecutor.LegacyFiles.cs; BadMod in
// ModExecutor_Index.cs): the namespaces alone, so that those using lines resolve.
namespace diskutil { }
namespace BrinemexStyleLibV1 { }
namespace Ookii.Dialogs.Wpf { }
namespace BadMod { }
