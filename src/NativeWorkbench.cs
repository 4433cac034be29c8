/*
 * Reads one JSON envelope from standard input, passes its "operation" string and "payload" object
 * to Execute, and writes {"result": ...} to standard output; on any exception it writes only the
 * exception type name to standard error and exits with 1. Execute maps each operation to a
 * clipboard, dialog, DPAPI, proxy, shell or COM call. The screen picker captures the whole virtual
 * screen into one bitmap that ColorSampler both paints and samples, so a click position maps
 * directly to a pixel. Main is STAThread because the clipboard and dialog calls need a
 * single-threaded apartment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
internal static class NativeWorkbench
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
    /// <summary>
    /// A missing key gives "", and Convert.ToString turns a null value into "" as well, so callers
    /// never receive null.
    /// </summary>
    private static string Read(IDictionary<string, object> value, string key) { object result; return value.TryGetValue(key, out result) ? Convert.ToString(result) : ""; }
    /// <summary>
    /// Strings are excluded because a string is itself an IEnumerable of chars. A missing key or a
    /// non-list value gives an empty sequence, so callers can enumerate without checks.
    /// </summary>
    private static IEnumerable<object> Items(IDictionary<string, object> value, string key) { object result; return value.TryGetValue(key, out result) && result is IEnumerable && !(result is string) ? ((IEnumerable)result).Cast<object>() : Enumerable.Empty<object>(); }
    [STAThread]
    private static int Main()
    {
        // UTF-8 without a byte-order mark in both directions keeps non-ASCII paths and messages
        // intact and keeps a BOM from appearing before the JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        // The limit is raised because clipboard images are returned as base64 inside the result,
        // and the default limit would make Serialize throw for large images.
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        try
        {
            var envelope = serializer.Deserialize<Dictionary<string, object>>(Console.In.ReadToEnd());
            // A missing or non-object payload becomes an empty dictionary, so Read returns ""
            // instead of Execute failing on null.
            object wrapped; var payload = (envelope.TryGetValue("payload", out wrapped) ? wrapped as IDictionary<string, object> : null) ?? new Dictionary<string, object>();
            var result = Execute(Read(envelope, "operation"), payload);
            // Wrapping the value means a null result is still written as {"result":null}.
            Console.WriteLine(serializer.Serialize(new { result = result }));
            return 0;
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.GetType().Name); return 1; }
    }
    /// <summary>
    /// Always returns a string: either the script's return value or a message for a missing ProgID,
    /// a missing or non-PNG file, or a failed COM call.
    /// </summary>
    private static object SendToPhotoshop(string filename, string mode)
    {
        Type photoshop = Type.GetTypeFromProgID("Photoshop.Application", false); if (photoshop == null) return "未找到 Photoshop，请先安装并启动桌面版 Photoshop。";
        if (!File.Exists(filename) || !string.Equals(Path.GetExtension(filename), ".png", StringComparison.OrdinalIgnoreCase)) return "找不到导出的 PNG 文件。";
        object app = null;
        try
        {
            app = Activator.CreateInstance(photoshop);
            // Serializing the path as JSON yields a quoted, escaped literal that can be embedded
            // in the script; for example, C:\a.png becomes "C:\\a.png".
            var path = new JavaScriptSerializer().Serialize(filename);
            // In "ps-layer" mode, the PNG's active layer is copied to the top of the previously
            // active document. The source is then closed unsaved, and the original document is
            // reactivated even if the copy throws. Any other mode only opens the file.
            var script = mode == "ps-layer"
                ? "(function(){if(!app.documents.length)return '请先在 Photoshop 打开目标 PSD。';var dest=app.activeDocument;var src=app.open(new File(" + path + "));try{src.activeLayer.duplicate(dest,ElementPlacement.PLACEATBEGINNING);}finally{src.close(SaveOptions.DONOTSAVECHANGES);app.activeDocument=dest;}return 'OK';})()"
                : "(function(){app.open(new File(" + path + "));return 'OK';})()";
            return Convert.ToString(photoshop.InvokeMember("DoJavaScript", BindingFlags.InvokeMethod, null, app, new object[] { script }));
        }
        catch (Exception) { return "Photoshop 未完成导入，请关闭模态窗口，并确认当前文档支持图层。"; }
        finally { if (app != null && Marshal.IsComObject(app)) Marshal.FinalReleaseComObject(app); }
    }
    /// <summary>
    /// Borderless form that shows a frozen screenshot with a magnified swatch. It does not dispose
    /// the frame bitmap; PickScreenColor owns and disposes it.
    /// </summary>
    private sealed class ColorSampler : Form
    {
        private readonly Bitmap frame;
        private Rectangle swatch;
        private Color sample;
        private int diameter = 38;
        public ColorSampler(Bitmap snapshot)
        {
            frame = snapshot;
            // Opaque user painting and the empty OnPaintBackground leave all drawing to OnPaint.
            // Opacity 0 keeps the form hidden until OnShown has placed the swatch.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Opacity = 0;
        }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        private void PreviewAt(Point p)
        {
            // Client coordinates equal bitmap coordinates because the form covers exactly the
            // captured rectangle. Points outside the bitmap are ignored, since GetPixel would
            // throw for them.
            if (p.X < 0 || p.Y < 0 || p.X >= frame.Width || p.Y >= frame.Height) return;
            var monitor = RectangleToClient(Screen.FromPoint(PointToScreen(p)).Bounds);
            // The swatch sits below and right of the cursor and flips left or up near the monitor
            // edge. For example, with diameter 38, radius 19 and p.X 1900 on a monitor ending at
            // 1920, x starts at 1919; because 1919+40 exceeds 1920, x becomes 1900-19-38 = 1843.
            var radius = diameter / 2; var x = p.X + radius; var y = p.Y + radius;
            if (x + diameter + 2 > monitor.Right) x = p.X - radius - diameter;
            if (y + diameter + 2 > monitor.Bottom) y = p.Y - radius - diameter;
            // The old and new areas are invalidated 2 pixels wider to cover the anti-aliased rim.
            if (!swatch.IsEmpty) Invalidate(Rectangle.Inflate(swatch, 2, 2));
            swatch = new Rectangle(x, y, diameter, diameter); sample = frame.GetPixel(p.X, p.Y);
            Invalidate(Rectangle.Inflate(swatch, 2, 2));
        }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); PreviewAt(e.Location); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Only the clipped part of the screenshot is redrawn, using the same source and
            // destination rectangle because the mapping is 1:1.
            var g = e.Graphics; var visible = Rectangle.Intersect(e.ClipRectangle, new Rectangle(Point.Empty, frame.Size));
            if (visible.IsEmpty) return;
            g.DrawImage(frame, visible, visible, GraphicsUnit.Pixel);
            if (swatch.IsEmpty || !visible.IntersectsWith(swatch)) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // This draws a black ring, a white ring inset by 1, and the sampled colour inset by 3.
            g.FillEllipse(Brushes.Black, swatch);
            g.FillEllipse(Brushes.White, Rectangle.Inflate(swatch, -1, -1));
            using (var brush = new SolidBrush(sample)) g.FillEllipse(brush, Rectangle.Inflate(swatch, -3, -3));
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The 38-pixel size scales with DPI, with a floor of 32; for example, 144 DPI gives
            // 57.
            using (var graphics = CreateGraphics()) diameter = Math.Max(32, (int)Math.Round(38 * graphics.DpiX / 96));
            PreviewAt(PointToClient(Cursor.Position));
            // Refresh paints synchronously, so the first visible frame after Opacity is set to 1
            // already shows the screenshot.
            Refresh();
            Opacity = 1; Activate();
        }
    }
    /// <summary>
    /// Returns a lowercase "#rrggbb" string, or null when the picker is cancelled or closed by a
    /// click outside the bitmap.
    /// </summary>
    private static string PickScreenColor()
    {
        // Opt the process into physical coordinates before reading screen geometry.
        SetProcessDPIAware();
        // The virtual screen spans all monitors and can have a negative origin. Copying from
        // bounds.Location to 0,0 and giving the form the same bounds makes client point (0,0) the
        // first pixel.
        var bounds = SystemInformation.VirtualScreen;
        using (var pixels = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb))
        {
            using (var capture = Graphics.FromImage(pixels)) capture.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            string result = null;
            using (var picker = new ColorSampler(pixels))
            {
                picker.Text = "屏幕取色 · 单击取色，Esc 取消";
                picker.FormBorderStyle = FormBorderStyle.None; picker.AutoScaleMode = AutoScaleMode.None; picker.StartPosition = FormStartPosition.Manual;
                picker.Bounds = bounds; picker.ShowInTaskbar = false; picker.TopMost = true; picker.Cursor = Cursors.Cross; picker.KeyPreview = true;
                // Any mouse button closes the picker, but only a left click inside the bitmap sets
                // a result; for example, R=255, G=8, B=0 gives "#ff0800".
                picker.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left && new Rectangle(Point.Empty, pixels.Size).Contains(e.Location)) { var color = pixels.GetPixel(e.X, e.Y); result = string.Format("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B); } picker.Close(); };
                picker.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) picker.Close(); };
                // ShowDialog blocks until Close, after which the value captured by the handler is
                // returned.
                picker.ShowDialog();
                return result;
            }
        }
    }
    private static object Execute(string operation, IDictionary<string, object> payload)
    {
        switch (operation)
        {
            case "pickScreenColor":
                return PickScreenColor();
            case "updateProxy":
            case "imageHostProxy":
                // updateProxy checks a fixed HTTPS endpoint, while imageHostProxy checks the
                // payload url. An unparsable url throws, and Main turns that into exit code 1.
                Uri target = new Uri(operation == "updateProxy" ? "https://api.github.com/" : Read(payload, "url"));
                if (target.Scheme != "https" || target.IsLoopback) return "";
                var proxy = WebRequest.GetSystemWebProxy().GetProxy(target);
                // A proxy equal to the target means a direct connection. Direct connections and
                // proxies that are not http or https both give "".
                return proxy != null && proxy != target && (proxy.Scheme == "http" || proxy.Scheme == "https") ? proxy.AbsoluteUri : "";
            case "protect":
                // DPAPI with the CurrentUser scope and no entropy means only the same Windows user
                // can reverse it with "unprotect"; the ciphertext is returned as base64.
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Read(payload, "text")), null, DataProtectionScope.CurrentUser));
            case "unprotect":
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Read(payload, "bytes")), null, DataProtectionScope.CurrentUser));
            case "photoshop":
                return SendToPhotoshop(Read(payload, "path"), Read(payload, "mode"));
            case "openPath":
                Process.Start(new ProcessStartInfo(Read(payload, "path")) { UseShellExecute = true });
                return true;
            case "reveal":
                // Quotes are stripped so the path cannot close the quoted argument early; /select
                // opens Explorer with the item highlighted.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Read(payload, "path").Replace("\"", "") + "\"") { UseShellExecute = true });
                return true;
            case "clipboardText":
                return Clipboard.GetText();
            case "clipboardFile":
                // Returns the first dropped file with a listed image extension, or null if there
                // is none.
                return Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(item => new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp", ".avif" }.Contains(Path.GetExtension(item), StringComparer.OrdinalIgnoreCase));
            case "clipboardWriteText":
                Clipboard.SetText(Read(payload, "text"));
                return true;
            case "clipboardImage":
                // The raw "PNG" clipboard format is tried first and can arrive as a MemoryStream
                // or a byte array. Otherwise the bitmap from GetImage is re-encoded as PNG.
                var png = Clipboard.GetData("PNG");
                if (png is MemoryStream pngStream) return ReadClipboardPng(pngStream.ToArray());
                if (png is byte[] pngBytes) return ReadClipboardPng(pngBytes);
                using (var image = Clipboard.GetImage())
                using (var stream = new MemoryStream())
                {
                    if (image == null) return null;
                    // The product is computed in long so it cannot overflow; for example,
                    // 20000×20000 = 400 million exceeds the 100-million-pixel cap and throws.
                    if ((long)image.Width * image.Height > 100000000L) throw new InvalidDataException();
                    image.Save(stream, ImageFormat.Png);
                    return new { width = image.Width, height = image.Height, data = Convert.ToBase64String(stream.ToArray()) };
                }
            case "clipboardWriteImage":
                using (var image = Image.FromFile(Read(payload, "path")))
                {
                    Clipboard.SetImage(image); return true;
                }
            case "dialog":
                // A missing "options" key makes the indexer throw, which ends in exit code 1.
                return Dialog(Read(payload, "mode") == "save", (IDictionary<string, object>)payload["options"]);
            default: throw new InvalidOperationException();
        }
    }
    private static object ReadClipboardPng(byte[] data)
    {
        // Rejects empty data and anything over 50 MiB. The image is decoded only to validate it
        // and read its size, and the original bytes are returned unchanged.
        if (data.Length == 0 || data.Length > 50L * 1024 * 1024) throw new InvalidDataException();
        using (var stream = new MemoryStream(data))
        using (var image = Image.FromStream(stream))
        {
            if ((long)image.Width * image.Height > 100000000L) throw new InvalidDataException();
            return new { width = image.Width, height = image.Height, data = Convert.ToBase64String(data) };
        }
    }
    private static string[] Dialog(bool save, IDictionary<string, object> options)
    {
        var properties = new HashSet<string>(Items(options, "properties").Select(Convert.ToString));
        // openDirectory takes precedence over every other property; the folder dialog yields a
        // one-element array or an empty one.
        if (properties.Contains("openDirectory"))
            using (var dialog = new FolderBrowserDialog { Description = Read(options, "title"), ShowNewFolderButton = true })
                return dialog.ShowDialog() == DialogResult.OK ? new[] { dialog.SelectedPath } : new string[0];
        // multiSelections applies only to the open dialog.
        using (FileDialog dialog = save ? new SaveFileDialog() as FileDialog : new OpenFileDialog { Multiselect = properties.Contains("multiSelections") })
        {
            dialog.Title = Read(options, "title");
            // Electron filters arrive as name, extensions; Windows also needs a display label.
            var filters = Items(options, "filters").OfType<IDictionary<string, object>>().Select(filter => Read(filter, "name").Replace("|", " ") + "|" + string.Join(";", Items(filter, "extensions").Select(ext => "*." + Convert.ToString(ext))));
            // Pipes in names are replaced because "|" separates filter fields; for example,
            // {name:"Images", extensions:["png","jpg"]} becomes "Images|*.png;*.jpg".
            dialog.Filter = string.Join("|", filters);
            var filePath = Read(options, "defaultPath");
            // defaultPath is split into a file name and a folder, and the folder is used only if
            // it exists.
            if (!string.IsNullOrEmpty(filePath)) { dialog.FileName = Path.GetFileName(filePath); var directory = Path.GetDirectoryName(filePath); if (Directory.Exists(directory)) dialog.InitialDirectory = directory; }
            // FileNames covers single and multiple selections, and a cancel gives an empty array.
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : new string[0];
        }
    }
}
