/*
 * Lowers a figure on a wavy string into a screen rectangle inside a borderless, transparent,
 * topmost, click-through window that never takes focus. The constructor builds one canvas holding
 * two string paths and the figure image, and the whole canvas moves through a single vertical
 * translation. Run shows the window and drops the canvas with an overshoot-and-settle animation.
 * When the drop completes, Land hides the figure, raises Landed, pulls the bare string back up,
 * then closes and raises Finished. Abort closes at once and raises neither event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace NoodlePet {
    public class DropWindow : Window {
        // The window runs from the top of the work area (or just above the cell) down to the
        // bottom of the cell; the string comes in from above the window.
        readonly Image fig = new Image();
        readonly Player player;
        readonly Canvas rig = new Canvas();
        readonly TranslateTransform rigY = new TranslateTransform();
        readonly double cellTop, cellHeight, s;

        public event Action Landed, Finished;

        public DropWindow(Sprites sprites, Rect cell, Rect work) {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            UseLayoutRounding = true;
            IsHitTestVisible = false;
            // Scale factor: the cell's width over PetWindow.Cell, so every pixel offset below is
            // multiplied by s.
            s = cell.Width / PetWindow.Cell;
            // Guarantees at least 40s of string above the cell: with work.Top 0 and cell.Top 300
            // the window starts at 0, but with cell.Top 20 and s 1 it starts at -20.
            double top = Math.Min(work.Top, cell.Top - 40 * s);
            Left = cell.Left;
            Top = top;
            Width = cell.Width;
            Height = cell.Bottom - top;
            // Position of the cell inside the window, used for the figure's top and all travel
            // distances.
            cellTop = cell.Top - top;
            cellHeight = cell.Height;
            // The string ends 17s below the figure's top, where it attaches.
            double cx = cell.Width / 2, join = cellTop + 17 * s;
            // The string starts far above the window, so its end stays hidden even at the 5s
            // overshoot of the drop.
            var str = Strand(cx, -Height - 40 * s, join, s);
            // The wider stroke is drawn first and the narrower one on top of the same geometry, so
            // the first shows as a border.
            rig.Children.Add(new Path { Data = str, Stroke = Hex("#C99338"),
                StrokeThickness = 4.4 * s, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round });
            rig.Children.Add(new Path { Data = str, Stroke = Hex("#EDBB5F"),
                StrokeThickness = 2.8 * s, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round });
            fig.Stretch = Stretch.None;   // native scale
            Canvas.SetLeft(fig, 0); Canvas.SetTop(fig, cellTop);
            rig.Children.Add(fig);
            rig.RenderTransform = rigY;
            var clip = new Grid { ClipToBounds = true };   // the string starts above the window
            clip.Children.Add(rig);
            Content = clip;
            player = new Player(fig);
            player.Play(sprites, "hang");
            // The native handle only exists once the source is initialized, so the no-activate
            // style is applied then.
            SourceInitialized += delegate { Native.MakeToolNoActivate(new WindowInteropHelper(this).Handle); };
        }

        /// <summary>
        /// Freezing makes the parsed brush immutable and shareable.
        /// </summary>
        static Brush Hex(string c) { var b = (Brush)new BrushConverter().ConvertFromString(c); b.Freeze(); return b; }

        /// <summary>
        /// Zigzags down in 10s steps, each a quadratic curve whose control point swings 4s left or
        /// right: for top 0, bottom 25 and s 1, segments end at 10, 20, then a shortened one at 25.
        /// If top is not above bottom, only the start point exists.
        /// </summary>
        static Geometry Strand(double cx, double top, double bottom, double s) {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open()) {
                ctx.BeginFigure(new Point(cx, top), false, false);
                int sign = 1;
                for (double y = top; y < bottom; y += 10 * s) {
                    double y2 = Math.Min(y + 10 * s, bottom);
                    ctx.QuadraticBezierTo(new Point(cx + 4 * s * sign, (y + y2) / 2), new Point(cx, y2), true, true);
                    sign = -sign;
                }
            }
            geo.Freeze();
            return geo;
        }

        public void Run() {
            Show();
            // Called after Show because the handle must exist.
            Native.KeepTopmost(new WindowInteropHelper(this).Handle);
            // Places the figure fully above the window top: its bottom ends 20s above it.
            double farUp = -(cellTop + cellHeight + 20 * s);
            // Over one second: jumps up, eases down to 5s past rest by 70%, rises to 1s above rest
            // by 88%, settles at 0.
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1) };
            a.KeyFrames.Add(new DiscreteDoubleKeyFrame(farUp, KeyTime.FromPercent(0)));
            a.KeyFrames.Add(new SplineDoubleKeyFrame(5 * s, KeyTime.FromPercent(0.7), new KeySpline(0.3, 0.7, 0.4, 1)));
            a.KeyFrames.Add(new SplineDoubleKeyFrame(-1 * s, KeyTime.FromPercent(0.88), new KeySpline(0.4, 0, 0.6, 1)));
            a.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromPercent(1), new KeySpline(0.4, 0, 0.6, 1)));
            a.Completed += delegate { Land(); };
            rigY.BeginAnimation(TranslateTransform.YProperty, a);
        }

        void Land() {
            fig.Visibility = Visibility.Hidden;   // the figure stays behind; only the string goes back up
            player.Stop();
            if (Landed != null) Landed();
            // Lifts by cellTop + 60s, so the string's lower end at cellTop + 17s finishes 43s
            // above the window top, out of view.
            var up = new DoubleAnimation(0, -(cellTop + 60 * s), TimeSpan.FromSeconds(0.3)) {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            // Finished is raised only after the window has closed.
            up.Completed += delegate { Close(); if (Finished != null) Finished(); };
            rigY.BeginAnimation(TranslateTransform.YProperty, up);
        }

        // The window and everything animating are torn down without a moment's delay.
        public void Abort() {
            player.Stop();
            // Passing null removes any running animation from the translation.
            rigY.BeginAnimation(TranslateTransform.YProperty, null);
            Close();
        }
    }
}
