/*
 * Draws a busy indicator of twelve dots in a ring with fading opacity, spun by an endless 0 to 360
 * animation on the rotate transform named spin. EnableSpinner and DisableSpinner queue their work
 * on the control's dispatcher and return without waiting, so callers need not be on the UI thread.
 * m_enabled is read and written only inside that queued work. It stops a running spinner from
 * being redrawn or restarted.
 */
using System;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowWaitingDot.xaml
    /// </summary>
    public partial class MainWindowWaitingDot : UserControl
    {
        /// <summary>
        /// True while the animation runs; only DisableSpinnerImpl clears it.
        /// </summary>
        private Boolean m_enabled = false;
        /// <summary>
        /// Built once and reused on every enable; SpeedRatio 0.5 makes each revolution take twice
        /// as long.
        /// </summary>
        private DoubleAnimation anim = null;

        public MainWindowWaitingDot()
        {
            InitializeComponent();

            Loaded += MainWindowWaitingDot_Loaded;

            try
            {
                anim = new DoubleAnimation();
                anim.From = 0;
                anim.To = 360;
                anim.RepeatBehavior = RepeatBehavior.Forever;
                anim.SpeedRatio = 0.5;
            }
            catch
            {
            }
        }

        void MainWindowWaitingDot_Loaded(object sender, RoutedEventArgs e)
        {
            canvas.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clearing first drops the previous dots, so each enable redraws in the brush it was
        /// given.
        /// </summary>
        void drawCanvas(Brush brush)
        {
            MyCanvas.Children.Clear();

            const int total = 12;
            const double width = 3, height = 3;

            for (int i = 0; i < total; i++)
            {
                Ellipse point = new Ellipse
                {
                    Width = width,
                    Height = height,
                    Fill = brush
                };

                // Opacity climbs 0, 1/12 … 11/12 around the ring, which gives the fading tail.
                point.Opacity = (double)i / total;
                // Angles start at π on a radius of 8.5 around (8.5, 8.5): i 0 gives (8.5, 0) at
                // the top and i 3 gives (0, 8.5) at the left, each position being a 3x3 dot's
                // upper-left corner.
                point.SetValue(Canvas.LeftProperty, 8.5 + Math.Sin(Math.PI + (double)i * 2 * Math.PI / total) * 8.5);
                point.SetValue(Canvas.TopProperty, 8.5 + Math.Cos(Math.PI + (double)i * 2 * Math.PI / total) * 8.5);

                MyCanvas.Children.Add(point);
            }
        }

        public void DisableSpinner()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DisableSpinnerImpl();
                }
            ), null);
        }

        private void DisableSpinnerImpl()
        {
            try
            {
                // Passing null removes the running animation from the angle property.
                spin.BeginAnimation(RotateTransform.AngleProperty, null);

                // Hidden rather than Collapsed keeps the control's layout space.
                this.Visibility = Visibility.Hidden;

                m_enabled = false;
            }
            catch (Exception vEx)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?DisableSpinnerImpl] Failed to DisableSpinner. " + vEx.Message);
            }
        }

        public void EnableSpinner(Brush brush)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    EnableSpinnerImpl(brush);
                }
            ), null);
        }

        private void EnableSpinnerImpl(Brush brush)
        {
            try
            {
                // A second enable while the spinner runs does nothing, and any different brush it
                // passes is ignored.
                if (m_enabled)
                {
                    return;
                }

                drawCanvas(brush);

                spin.BeginAnimation(RotateTransform.AngleProperty, anim);

                this.Visibility = Visibility.Visible;

                m_enabled = true;
            }
            catch (Exception vEx)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?EnableSpinnerImpl] Failed to EnableSpinner. " + vEx.Message);
            }
        }
    }
}
