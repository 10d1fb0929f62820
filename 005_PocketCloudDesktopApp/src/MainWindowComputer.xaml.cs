using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowComputer.xaml
    /// </summary>
    public partial class MainWindowComputer : UserControl
    {
        public MainWindowComputer()
        {
            InitializeComponent();
        }

        private void MySearch_Click(object sender, RoutedEventArgs e)
        {
            MySearchText.Focus();
        }

        private void MyComputerList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MyComputerList.Focus();
        }
    }
}
