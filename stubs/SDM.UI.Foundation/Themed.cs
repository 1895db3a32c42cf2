// Stand-in for the host's themed WPF base classes in SDM.UI.Foundation (not served): plain WPF
// controls with no theme.
using System.Windows;
using System.Windows.Controls;

namespace SDM.UI.Foundation;

/// <summary>主题窗口基类。</summary>
public class ThemedWindow : Window
{
}

/// <summary>主题用户控件基类。</summary>
public class ThemedUserControl : UserControl
{
}
