/*
 * Shows a help window that renders a built-in HTML page in an embedded WebBrowser filling the
 * form. The page covers adding text and image overlays, saving a PNG with a transparent
 * background, and FFmpeg commands that lay that PNG over a VR180 video for the whole clip or a
 * time range. SetHtmlContent can replace the page after construction.
 */
using System.Windows.Forms;
using System.Drawing;

namespace VR180UtilityWin
{
    public class HelpForm : Form
    {
        /// <summary>
        /// Kept for the form's lifetime, so SetHtmlContent reloads this same control.
        /// </summary>
        private WebBrowser webBrowser;

        public HelpForm()
        {
            this.Text = "Help";
            // Starting size of 800 by 1000 pixels; the default border style still lets the user
            // resize the window.
            this.Size = new Size(800, 1000);
            // CenterParent centers the window over the parent window when the form is shown with
            // ShowDialog.
            this.StartPosition = FormStartPosition.CenterParent;

            // The browser's context menu and drag-and-drop are turned off, so right-clicking shows
            // no browser menu and dropping a file on the window does not navigate away from the
            // help page. Keyboard shortcuts such as copy stay enabled. DocumentText loads the page
            // straight from the string, with no file on disk.
            webBrowser = new WebBrowser
            {
                Dock = DockStyle.Fill,
                IsWebBrowserContextMenuEnabled = false,
                WebBrowserShortcutsEnabled = true,
                AllowWebBrowserDrop = false,
                DocumentText = @"
<!DOCTYPE html>
<html lang=""en"">
<head>
  <meta charset=""UTF-8"">
  <title>How to Use the VR180 Overlay App</title>
  <style>
    body {
      font-family: Arial, sans-serif;
      line-height: 1.3; /* 更紧凑的行距 */
      margin: 20px;      /* 边距缩小 */
      background-color: #f9f9f9;
      font-size: 14px;   /* 字体略小 */
    }
    h1 {
      color: #333;
      margin-bottom: 0.5em;
    }
    h2 {
      margin-top: 1.2em;
      margin-bottom: 0.4em;
      font-size: 16px;
    }
    ul {
      margin-top: 0.2em;
      margin-bottom: 0.8em;
      padding-left: 20px;
    }
    li {
      margin-bottom: 0.2em;
    }
    pre {
      background-color: #eee;
      padding: 8px;
      border-left: 4px solid #999;
      overflow-x: auto;
      font-size: 13px;
      line-height: 1.2;
      height: 180px;
    }
    a {
      color: #007acc;
      text-decoration: none;
    }
  </style>
</head>
<body>

  <h1>How to Use the VR180 Overlay App</h1>

  <p><strong>Note:</strong> This app only supports VR180 Left-Right SBS (Side-by-Side) format.</p>

  <h2>1. Add Text Overlay to VR180 Background</h2>
  <ul>
    <li>Fill text into the text field</li>
    <li>Choose text font and color</li>
    <li>Adjust text location</li>
  </ul>

  <h2>2. Add Image to VR180 Background</h2>
  <ul>
    <li>Supports spatial images</li>
    <li>Adjust image location</li>
  </ul>

  <h2>3. Save Output</h2>
  <ul>
    <li>Save the final image to a PNG file</li>
    <li>The background color will be transparent</li>
  </ul>

  <h2>4. Embed Image into VR180 Video using FFmpeg</h2>
  <p>You can use the following FFmpeg commands to embed the image into your video:</p>

  <pre><code># Save overlay image as stereoscopic_image.png, Add overlay image to entire video
ffmpeg -i input_vr180.mp4 -i stereoscopic_image.png -filter_complex ""[1:v]format=rgba[ovrl]; [0:v][ovrl]overlay"" -c:a copy output_vr180_overlay.mp4

# Show overlay image from 0 to 5 seconds
ffmpeg -i input_vr180.mp4 -i stereoscopic_image.png -filter_complex ""[1:v]format=rgba[ovrl]; [0:v][ovrl]overlay=enable='lte(t,5)'"" -c:a copy output_vr180_overlay.mp4

# Show overlay image from 3 to 9 seconds
ffmpeg -i input_vr180.mp4 -i stereoscopic_image.png -filter_complex ""[1:v]format=rgba[ovrl]; [0:v][ovrl]overlay=enable='between(t,3,9)'"" -c:a copy output_vr180_overlay.mp4
</code></pre>

  <p>Download FFmpeg from: <a href=""https://ffmpeg.org/download.html"" target=""_blank"">https://ffmpeg.org/download.html</a></p>
   <p>For more help, visit <a href='https://tools.example/vr180utilitywin.html' target='_blank'>our homepage</a>.</p>
</body>
</html>"
            };

            // This is the form's only control, so Fill docking gives it the whole client area.
            this.Controls.Add(webBrowser);
        }

        /// <summary>
        /// Replaces the whole page, including the built-in help text, with the given HTML string.
        /// </summary>
        public void SetHtmlContent(string html)
        {
            webBrowser.DocumentText = html;
        }
    }
}
