using System.Windows;
using System.Windows.Controls;

namespace WelneRix;

// the side rail (tools, shape/stroke/pixel/flood/emoji flyouts); MainWindow wires
// events via x:Name.
public partial class EditorToolRail : UserControl
{
    public EditorToolRail()
    {
        // Named elements exist only after this call, so MainWindow wires them afterwards.
        InitializeComponent();
    }
}
