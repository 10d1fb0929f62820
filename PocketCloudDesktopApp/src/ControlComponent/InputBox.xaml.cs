using System.Windows;

namespace PocketCloudDesktopApp.ControlComponent
{
    /// <summary>
    /// Interaction logic for InputBox.xaml: asks for a name, starting from the given text. OK with
    /// a name closes it with DialogResult true; Cancel or closing gives false.
    /// </summary>
    public partial class InputBox : Window
    {
        public InputBox(string initialText)
        {
            InitializeComponent();
            MyNewName.Text = initialText;
            MyNewName.SelectAll();
            MyNewName.Focus();
        }

        public string NewName
        {
            get { return MyNewName.Text.Trim(); }
        }

        private void MyOk_Click(object sender, RoutedEventArgs e)
        {
            if (NewName.Length == 0)
            {
                MessageBox.Show(Properties.Resources.Wrn_NameRequired, Properties.Resources.Lbl_PocketCloud);
                return;
            }
            DialogResult = true;
        }
    }
}
