/*
 * A spinner control that draws twelve dots in a ring with rising opacity and rotates them with a
 * repeating 0–360 animation on the spin rotate transform. EnableSpinner and DisableSpinner may be
 * called from any thread. They queue the real work on the control's dispatcher with BeginInvoke,
 * so the change takes effect later. Failures in that work are written to the main window's log
 * instead of being thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PocketCloudDesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindowWaitingCircleWhite.xaml
    /// </summary>
    public partial class MainWindowWaitingCircleWhite : UserControl
    {
        private DoubleAnimation anim;

        public MainWindowWaitingCircleWhite()
        {
            InitializeComponent();
            Loaded += MainWindowWaitingCircle_Loaded;
            try
            {
                anim = new DoubleAnimation();
                anim.From = 0;
                anim.To = 360;
                anim.RepeatBehavior = RepeatBehavior.Forever;
                // With no Duration set, the animation lasts one second, so a 0.5 ratio gives one
                // full turn every two seconds.
                anim.SpeedRatio = (0.5);
            }
            catch
            {
            }
        }

        void MainWindowWaitingCircle_Loaded(object sender, RoutedEventArgs e)
        {
            canvas2.Visibility = Visibility.Visible;
        }

        void drawCanvas(Brush brush)
        {
            // Clearing first stops repeated EnableSpinner calls from stacking extra dots.
            MyCanvas.Children.Clear();
            // Dots are 30° apart on a radius-22 circle around (22,22). For i=0 the angle is π,
            // giving left 22, top 0 and opacity 0; for i=3 it is 3π/2, giving left 0, top 22 and
            // opacity 0.25.
            for (var i = 0; i < 12; i++)
            {
                var circle = new Ellipse {Width = 6, Height = 6, Fill = brush};

                circle.Opacity = i/((double) 12);
                circle.SetValue(Canvas.LeftProperty,
                                (22 + (Math.Sin(Math.PI + (i*Math.PI*2)/12) * 22)));
                circle.SetValue(Canvas.TopProperty,
                                (22 + (Math.Cos(Math.PI + (i*Math.PI*2)/12) * 22)));

                MyCanvas.Children.Add(circle);
            }
        }

        public void DisableSpinner()
        {
            this.Dispatcher.BeginInvoke(new Action(() => { DisableSpinnerImpl();}));
        }

        void DisableSpinnerImpl()
        {
            try
            {
                // Passing null removes the animation, so the angle falls back to its base value.
                spin.BeginAnimation(RotateTransform.AngleProperty, null);
                Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?DisableSpinnerImpl] Failed tot DisableSpinner..." + ex.Message);
            }
        }


        public void EnableSpinner(Brush brush)
        {
            this.Dispatcher.BeginInvoke(new Action(() => { EnableSpinnerImpl(brush); }));
        }

        void EnableSpinnerImpl(Brush brush)
        {
            try
            {
                drawCanvas(brush);
                spin.BeginAnimation(RotateTransform.AngleProperty, anim);
                Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                MainWindow.TheMainWindow.TalnerelMessage("[?EnableSpinnerImpl] Failed tot EnableSpinner..." + ex.Message);
            }
        }
    }
}
