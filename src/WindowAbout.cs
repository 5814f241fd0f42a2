/*
 * About box window; DoModal shows it as a blocking dialog until the user closes it.
 */
using System.Windows;

namespace CorWX
{
    public partial class WindowAbout : Window
    {
        public WindowAbout()
        {
            InitializeComponent();
        }

        public void DoModal()
        {
            this.ShowDialog();
        }
    }
}
