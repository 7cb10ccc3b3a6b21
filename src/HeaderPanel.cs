/*
 * Paints a gradient header strip and builds a borderless exit confirmation form whose window is
 * clipped to a rounded outline. HeaderPanel paints its whole look in the background pass, with no
 * child controls needed. ExitDialog places a QR picture, two labels and two buttons on an inner
 * panel, then uses RoundedRectangle.Create to shape its Region. The buttons carry DialogResult
 * values, so ShowDialog returns OK or Cancel and closes the form without any click handlers.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Garmeza.ZssjClient;

internal sealed class HeaderPanel : Panel
{
    public HeaderPanel()
    {
        // These styles make the control paint itself in WM_PAINT through a back buffer, so the
        // gradient redraws without flicker, and repaint whole on every resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var brush = new LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(15, 15, 18),
            Color.FromArgb(49, 29, 18),
            LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        using var pen = new Pen(Color.FromArgb(165, 112, 42));
        // Height - 1 is the last pixel row inside the client area; a line at Height would not
        // show.
        e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }
}

internal static class RoundedRectangle
{
    /// <summary>
    /// Adds four quarter arcs clockwise from the top-left corner, each inside a diameter-sized
    /// square at its corner; AddArc joins them with straight edges, and CloseFigure adds the left
    /// edge. The caller must dispose the returned path.
    /// </summary>
    public static GraphicsPath Create(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        // For the dialog's 380-wide bounds and radius 12, this square starts at x = 380 - 24 =
        // 356.
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

internal sealed class ExitDialog : Form
{
    public ExitDialog(string baseDirectory)
    {
        Text = "退出游戏";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 430);
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(164, 112, 42);
        // The body panel fills only the padded area, so this one-pixel padding shows the form's
        // gold BackColor as a border.
        Padding = new Padding(1);
        Icon = File.Exists(Path.Combine(baseDirectory, "app.ico"))
            ? new Icon(Path.Combine(baseDirectory, "app.ico"))
            : SystemIcons.Application;

        var body = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(22, 19, 18)
        };
        Controls.Add(body);

        var qr = new PictureBox
        {
            Bounds = new Rectangle(60, 25, 260, 260),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White
        };
        var qrPath = Path.Combine(baseDirectory, "customer-service-qr.jpg");
        // Without the file, the picture box stays an empty white square.
        if (File.Exists(qrPath))
        {
            qr.Image = Image.FromFile(qrPath);
            var image = qr.Image;
            Disposed += (sender, e) => image.Dispose();
        }
        body.Controls.Add(qr);

        var giftNotice = new Label
        {
            Bounds = new Rectangle(20, 300, 340, 34),
            Text = "关注公众号添加客服领取礼包",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(238, 199, 112)
        };
        body.Controls.Add(giftNotice);

        var prompt = new Label
        {
            Bounds = new Rectangle(20, 338, 340, 26),
            Text = "确定要关闭战神世纪微端吗？",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 10),
            ForeColor = Color.FromArgb(210, 205, 195)
        };
        body.Controls.Add(prompt);

        var ok = new Button
        {
            Text = "确定退出",
            Bounds = new Rectangle(75, 378, 105, 34),
            DialogResult = DialogResult.OK
        };
        StyleDialogButton(ok, true);
        body.Controls.Add(ok);

        var cancel = new Button
        {
            Text = "继续游戏",
            Bounds = new Rectangle(200, 378, 105, 34),
            DialogResult = DialogResult.Cancel
        };
        StyleDialogButton(cancel, false);
        body.Controls.Add(cancel);

        // Enter then acts as the quit button and Esc as the keep-playing button.
        AcceptButton = ok;
        CancelButton = cancel;
        // The outline uses the current Width and Height, so it must be built after ClientSize is
        // set. With no border these match the 380x430 client size.
        using var path = RoundedRectangle.Create(new Rectangle(0, 0, Width, Height), 12);
        Region = new Region(path);
    }

    /// <summary>
    /// Only the primary button gets the brown fill; the other gets a dark fill. Both share the gold
    /// border and white bold text.
    /// </summary>
    private static void StyleDialogButton(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(184, 126, 46);
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = primary ? Color.FromArgb(126, 72, 25) : Color.FromArgb(42, 36, 32);
        button.ForeColor = Color.White;
        button.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }
}
