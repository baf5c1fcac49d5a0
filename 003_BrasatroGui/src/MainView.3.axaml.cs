using Avalonia.Controls;

namespace Brasatro.Gui;

public partial class MainView : UserControl
{
}
