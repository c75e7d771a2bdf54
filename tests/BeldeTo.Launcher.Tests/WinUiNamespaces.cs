// LauncherApp.xaml.cs names WinUI namespaces in using directives but uses none of their types. The
// tests compile it without WinUI, so these empty declarations let those directives resolve.
namespace Microsoft.UI { }
namespace Microsoft.UI.Windowing { }
namespace Microsoft.UI.Xaml { }
namespace Microsoft.UI.Xaml.Controls { }
namespace Microsoft.UI.Xaml.Media { }
