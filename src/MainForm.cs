/*
 * Builds the main window from a scrolling column of controls docked left and a zoomed picture box
 * filling the rest. No setting is stored apart from the controls. Preview reads them all at click
 * time, hands a copy of the opened bitmap (none in Text mode) to VR180PreviewGenerator, and keeps
 * the returned bitmap as frame, which Save writes out. The two bitmap fields are the only state
 * the handlers share, and each handler disposes the old bitmap when it replaces it.
 */
using System.Drawing.Imaging;

namespace VR180UtilityWin
{
    /// <summary>
    /// Main window: overlays a text, an image or a side-by-side spatial image on a VR180 frame,
    /// shows the frame, saves it as PNG and opens the Help window.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Cells of the control grid each way. Small enough for the warp to stay quick without a GPU.
        /// </summary>
        private const int GridCells = 8;

        private readonly ComboBox modeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        private readonly TextBox textBox = new TextBox { Width = 200 };
        private readonly FontDialog fontDialog = new FontDialog();
        private readonly ColorDialog colorDialog = new ColorDialog { Color = Color.White };
        /// <summary>
        /// Number takes the start value, then the minimum and maximum, so distance starts at 2 and
        /// can never reach zero.
        /// </summary>
        private readonly NumericUpDown distance = Number(2, 0.1m, 100);
        private readonly NumericUpDown planeWidth = Number(1, 0.01m, 100);
        private readonly NumericUpDown offsetX = Number(0, -100, 100);
        private readonly NumericUpDown offsetY = Number(0, -100, 100);
        private readonly NumericUpDown offsetZ = Number(0, -100, 100);
        private readonly NumericUpDown rotationX = Number(0, -180, 180);
        private readonly NumericUpDown rotationY = Number(0, -180, 180);
        /// <summary>
        /// Output size in pixels, 16 to 16384 each way; the constructor makes these two whole
        /// numbers, so Preview's int casts lose nothing.
        /// </summary>
        private readonly NumericUpDown outputWidth = Number(4096, 16, 16384);
        private readonly NumericUpDown outputHeight = Number(2048, 16, 16384);
        private readonly PictureBox pictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        /// <summary>
        /// The opened bitmap, owned by the form and disposed when another is opened; while it is
        /// null, the Image and Spatial modes pass null to the generator.
        /// </summary>
        private Bitmap? image;
        /// <summary>
        /// The last generated frame, shared by the picture box and Save; null until the first
        /// Preview.
        /// </summary>
        private Bitmap? frame;

        public MainForm()
        {
            this.Text = "VR180 Utility";
            this.Size = new Size(1200, 800);

            // The item order is the mode index Preview tests: 0 text, 1 image, 2 spatial image.
            modeBox.Items.AddRange(new object[] { "Text", "Image", "Spatial image (left-right side by side)" });
            modeBox.SelectedIndex = 0;
            // Number sets two decimal places and a 0.1 step, which suits the other boxes but not a
            // pixel count.
            outputWidth.DecimalPlaces = outputHeight.DecimalPlaces = 0;
            outputWidth.Increment = outputHeight.Increment = 1;

            var panel = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 240, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            panel.Controls.Add(new Label { Text = "Overlay", AutoSize = true });
            panel.Controls.Add(modeBox);
            panel.Controls.Add(new Label { Text = "Text", AutoSize = true });
            panel.Controls.Add(textBox);
            // The dialogs keep their last choice, and a cancelled dialog leaves it unchanged;
            // Preview reads the font's name and the colour from them.
            panel.Controls.Add(MakeButton("Font...", (s, e) => fontDialog.ShowDialog(this)));
            panel.Controls.Add(MakeButton("Color...", (s, e) => colorDialog.ShowDialog(this)));
            panel.Controls.Add(MakeButton("Open image...", OpenImage));
            foreach (var (label, box) in new[]
            {
                ("Distance", distance), ("Plane width", planeWidth),
                ("Offset X", offsetX), ("Offset Y", offsetY), ("Offset Z", offsetZ),
                ("Rotation X (degrees)", rotationX), ("Rotation Y (degrees)", rotationY),
                ("Output width", outputWidth), ("Output height", outputHeight),
            })
            {
                panel.Controls.Add(new Label { Text = label, AutoSize = true });
                panel.Controls.Add(box);
            }
            panel.Controls.Add(MakeButton("Preview", Preview));
            panel.Controls.Add(MakeButton("Save PNG...", Save));
            panel.Controls.Add(MakeButton("Help", (s, e) => { using var help = new HelpForm(); help.ShowDialog(this); }));

            // The picture box is added first so that the docked panel takes its width before Fill.
            this.Controls.Add(pictureBox);
            this.Controls.Add(panel);
        }

        private static NumericUpDown Number(decimal value, decimal minimum, decimal maximum)
        {
            // Minimum and Maximum are set before Value because NumericUpDown throws when Value
            // lies outside its current range; with the default maximum of 100, a start value of
            // 4096 would fail.
            return new NumericUpDown { Minimum = minimum, Maximum = maximum, Value = value, DecimalPlaces = 2, Increment = 0.1m, Width = 200 };
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, Width = 200 };
            button.Click += click;
            return button;
        }

        private void OpenImage(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            image?.Dispose();
            image = new Bitmap(dialog.FileName);
        }

        private void Preview(object? sender, EventArgs e)
        {
            int width = (int)outputWidth.Value;
            int height = (int)outputHeight.Value;
            Color color = colorDialog.Color;
            // Preview runs on the UI thread, so the window stays busy until the warp returns.
            Cursor = Cursors.WaitCursor;
            // The warp fades the bitmap it is given in place, so each preview gets a fresh copy.
            using (Bitmap? copy = image == null || modeBox.SelectedIndex == 0 ? null : new Bitmap(image))
            {
                // Mode 2 uses only the distance, the grid and the output size; the text, colour,
                // font, plane width, offsets and rotations apply to modes 0 and 1 only. For those
                // modes the first argument is 1 for text and 0 for image, so mode 0 sends 1 with a
                // null bitmap.
                Bitmap next = modeBox.SelectedIndex == 2
                    ? VR180PreviewGenerator.GenerateSpatialPreview(copy, (float)distance.Value, GridCells, GridCells, width, height)
                    : VR180PreviewGenerator.GeneratePreview(
                        modeBox.SelectedIndex == 0 ? 1 : 0, textBox.Text,
                        color.R, color.G, color.B, fontDialog.Font.Name, copy,
                        // The plane's height follows the texture's aspect, so 1 is only a placeholder.
                        (float)distance.Value, (float)planeWidth.Value, 1.0f,
                        (float)offsetX.Value, (float)offsetY.Value, (float)offsetZ.Value,
                        (float)rotationX.Value, (float)rotationY.Value,
                        GridCells, GridCells, width, height);
                // The new frame is shown before the old one is disposed, so the picture box never
                // holds a disposed bitmap when it paints.
                pictureBox.Image = next;
                frame?.Dispose();
                frame = next;
            }
            Cursor = Cursors.Default;
        }

        private void Save(object? sender, EventArgs e)
        {
            if (frame == null)
            {
                MessageBox.Show(this, "There is nothing to save yet. Click Preview first.", "Save PNG");
                return;
            }
            using var dialog = new SaveFileDialog { Filter = "PNG image (*.png)|*.png", DefaultExt = "png", FileName = "stereoscopic_image.png" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // PNG keeps the alpha channel, so the frame's background stays transparent.
                frame.Save(dialog.FileName, ImageFormat.Png);
            }
        }
    }
}
