using System.Windows;
using System.Windows.Controls;

namespace CorWX
{
    /// <summary>
    /// Interaction logic for WindowWarrior.xaml
    /// </summary>

    public partial class WindowWarrior : Window
    {
        public WindowWarrior()
        {
            // Loads the two text boxes defined in the XAML: source on the left, loaded result on
            // the right.
            InitializeComponent();
        }
    }
}
