/*
 * Shows an alignment's HTML string either as an image or as plain text. setHtmlString clears the
 * form's controls and looks for the first base64 payload. If one is found, the form is filled with
 * a zoomed PictureBox of the decoded image. Otherwise it shows a read-only multiline TextBox
 * holding the raw string, which is empty for null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GARSANO.apQuant.Utils.Forms
{
    /// <summary>
    /// Shows an alignment's HTML string: the embedded base64 PNG image when it holds one, else the text.
    /// </summary>
    public class AlignmentView : Form
    {
        static readonly Regex ImageRegex = new Regex(@"base64,\s*(?<data>[A-Za-z0-9+/=\s]+)", RegexOptions.Compiled);

        public AlignmentView()
        {
            Text = "Alignment";
            ClientSize = new Size(700, 600);
            ShowIcon = false;
            ShowInTaskbar = false;
        }

        public void setHtmlString(string htmlString)
        {
            Controls.Clear();
            var match = ImageRegex.Match(htmlString ?? "");
            if (match.Success)
            {
                // The regex lets whitespace into the payload, so it is stripped before decoding.
                var bytes = Convert.FromBase64String(Regex.Replace(match.Groups["data"].Value, @"\s", ""));
                Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = Image.FromStream(new MemoryStream(bytes)) });
            }
            else
                Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = htmlString ?? "" });
        }
    }
}
