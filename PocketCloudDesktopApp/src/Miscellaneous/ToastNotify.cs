using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PocketCloudDesktopApp.DataSource;

namespace PocketCloudDesktopApp.Miscellaneous
{
    /// <summary>
    /// A small popup at the bottom right of the screen: the action as its title and the message below. It
    /// closes itself after a few seconds or when clicked.
    /// </summary>
    public class ToastNotify : Window
    {
        private const int ShowSeconds = 5;
        private const int Gap = 10;

        private readonly DispatcherTimer m_CloseTimer;

        public ToastNotify(string action, string msg)
        {
            Title = action;
            Width = 300;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Background = TalnerelImages.TorritixDarkGray;

            StackPanel panel = new StackPanel { Margin = new Thickness(Gap) };
            panel.Children.Add(new TextBlock { Text = action, FontWeight = FontWeights.Bold, Foreground = TalnerelImages.TorritixLightGray });
            panel.Children.Add(new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Foreground = TalnerelImages.TorritixLightGray });
            Content = panel;

            m_CloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ShowSeconds) };
            m_CloseTimer.Tick += (sender, e) => Close();
            MouseDown += (sender, e) => Close();
            Loaded += ToastNotify_Loaded;
            Closed += (sender, e) => m_CloseTimer.Stop();
        }

        private void ToastNotify_Loaded(object sender, RoutedEventArgs e)
        {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Right - ActualWidth - Gap;
            Top = workArea.Bottom - ActualHeight - Gap;
            m_CloseTimer.Start();
        }
    }
}
