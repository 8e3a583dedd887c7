/*
 * Paints the canvas cvs1 with a tiled pattern of red circles. Each circle fades to blue and
 * shrinks, then reverses, on three animation clocks. Start and Stop drive the clocks. The AVI
 * export seeks all three clocks frame by frame, renders the canvas to a temporary PNG and appends
 * each image as a video frame. The clocks exist only after the constructor runs GetDrawingBrush
 * through InitializeWindow, so the buttons and the export depend on that having happened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AviFile;
using System.IO;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace Example04_TileMode
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Seconds for one direction of each animation. With AutoReverse a full cycle lasts 2 ×
        /// TIME, which is 4 seconds.
        /// </summary>
        private const double TIME = 2.0;

        /// <summary>
        /// These clocks are shared by the button handlers and SaveAsAvi. Only GetDrawingBrush
        /// assigns them.
        /// </summary>
        private AnimationClock _clockColor;
        private AnimationClock _clockSizeX;
        private AnimationClock _clockSizeY;

        public MainWindow()
        {
            InitializeComponent();

            this.InitializeWindow();
        }

        private void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            var path = this.GetAviFilePath();

            // An empty path means the dialog was cancelled, so nothing is written.
            if (0 < path.Length)
            {
                this.SaveAsAvi(path);
                MessageBox.Show("OK");
            }
        }
        
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            this._clockColor.Controller.Begin();
            this._clockSizeX.Controller.Begin();
            this._clockSizeY.Controller.Begin();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            this._clockColor.Controller.Stop();
            this._clockSizeX.Controller.Stop();
            this._clockSizeY.Controller.Stop();
        }

        private DrawingBrush GetDrawingBrush()
        {
            var drawingBrush = new DrawingBrush();

            // In relative units each tile spans 10% of the width and 20% of the height, giving 10
            // columns by 5 rows.
            drawingBrush.Viewport = new Rect(0.0, 0.0, 0.1, 0.2);
            drawingBrush.TileMode = TileMode.Tile;

            var drawingGroup = new DrawingGroup();

            // A white 1×1 square gives each tile its background and its 0..1 bounds, which centres
            // the circle.
            drawingGroup.Children.Add(
                new GeometryDrawing(
                    new SolidColorBrush(Colors.White),
                    null,
                    new RectangleGeometry(new Rect(new System.Windows.Size(1.0, 1.0)))));

            var solidColorBrush = new SolidColorBrush(Colors.Red);
            var ellipseGeometry = new EllipseGeometry(new System.Windows.Point(0.5, 0.5), 0.4, 0.4);

            drawingGroup.Children.Add(
                new GeometryDrawing(
                    solidColorBrush,
                    null,
                    ellipseGeometry)); 

            // Only the target colour is given, so the colour runs from the brush's current red to
            // blue.
            var colorAnimation = new ColorAnimation(Colors.Blue, new Duration(TimeSpan.FromSeconds(TIME)));
            colorAnimation.AutoReverse = true;
            colorAnimation.RepeatBehavior = RepeatBehavior.Forever;

            this._clockColor = colorAnimation.CreateClock();
            solidColorBrush.ApplyAnimationClock(SolidColorBrush.ColorProperty, this._clockColor);

            // Stopped straight away, so nothing moves until Start is pressed.
            this._clockColor.Controller.Stop();

            // Only the target value is given, so each radius runs from 0.4 to 0.2 and back.
            var doubleAnimation = new DoubleAnimation(0.2, new Duration(TimeSpan.FromSeconds(TIME)));
            doubleAnimation.AutoReverse = true;
            doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;

            this._clockSizeX = doubleAnimation.CreateClock();
            ellipseGeometry.ApplyAnimationClock(EllipseGeometry.RadiusXProperty, this._clockSizeX);
            this._clockSizeX.Controller.Stop();

            // A second clock from the same animation lets RadiusY follow RadiusX in step.
            this._clockSizeY = doubleAnimation.CreateClock();
            ellipseGeometry.ApplyAnimationClock(EllipseGeometry.RadiusYProperty, this._clockSizeY);
            this._clockSizeY.Controller.Stop();

            drawingBrush.Drawing = drawingGroup;
                
            return drawingBrush;
        }

        private string GetAviFilePath()
        {
            var filepath = string.Empty;
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "aviファイル|*.avi;*.avi";
            if (dialog.ShowDialog() == true)
            {
                filepath = dialog.FileName;
            }
            return filepath;
        }

        private void InitializeWindow()
        {
            this.cvs1.Background = this.GetDrawingBrush();
        }

        private void SaveAsAvi(string filepath)
        {
            // 時間とFPSから総フレーム数を算出
            const int fps = 48;

            // 48 fps × 2.0 s × 2.0 (forward plus reverse) gives 192 frames, one full cycle.
            var frameCount = (int)(fps * TIME * 2.0);
            // フレーム数分までループしてフレーム値分までの値の入ったシーケンスを返す
            var source = Enumerable.Range(0, frameCount)
                .Select(t => t / (double)fps);

            var manager = new AviFile.AviManager(filepath, false);

            // The first bitmap creates the stream through AddVideoStream. Later bitmaps are
            // appended with AddFrame.
            VideoStream stream = null;

            const string workpath = "frame.png";

            foreach (var t in source)
            {
                // This seek applies at once instead of on the next tick, so the render below shows
                // the state at time t, up to 191/48 ≈ 3.98 s.
                this._clockColor.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                this._clockSizeX.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);
                this._clockSizeY.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(t), TimeSeekOrigin.BeginTime);

                // Brings the layout up to date before the canvas is rendered.
                this.cvs1.UpdateLayout();

                this.cvs1.SaveImage(workpath);

                var bitmap = new Bitmap(workpath);

                if (null == stream)
                {
                    stream = manager.AddVideoStream(true, fps, bitmap);
                }
                else
                {
                    stream.AddFrame(bitmap);
                }

                // Disposing releases the lock on frame.png, so the next frame can overwrite it.
                bitmap.Dispose();
            }

            manager.Close();

            // After export the clocks are left stopped, whatever state they were in before.
            this._clockColor.Controller.Stop();
            this._clockSizeX.Controller.Stop();
            this._clockSizeY.Controller.Stop();

            File.Delete(workpath);
        }
    }

    /// <summary>
    /// Renders a canvas at its current on-screen size and writes it to a file as an image.
    /// </summary>
    public static class CanvasExtension
    {
        public static void SaveImage(this Canvas canvas, string path,BitmapEncoder encoder = null)
        {
            // Measure and Arrange at the canvas's own actual size so the rendered bounds match the
            // area shown.
            var size = new System.Windows.Size(canvas.ActualWidth, canvas.ActualHeight);
            canvas.Measure(size);
            canvas.Arrange(new Rect(size));

            // 96 DPI makes one pixel equal one WPF unit, so the bitmap is ActualWidth ×
            // ActualHeight pixels.
            var renderBmp      = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            renderBmp.Render(canvas);

            using (System.IO.FileStream os = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                // Without an encoder the image is PNG, which is what SaveAsAvi relies on.
                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBmp));
                encoder.Save(os);
            }
        }
    }
}
