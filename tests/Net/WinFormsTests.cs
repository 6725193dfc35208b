/*
 * Shows a BufferedListView on a real form and checks two things. First, the control sets
 * OptimizedDoubleBuffer. Second, it actually draws its items. For the drawing check the screen
 * area of the list is copied into a bitmap, and pixels in the first item row that differ from the
 * background are counted. This needs a visible desktop where the form is on top.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NORDEREN.GUI;
using Xunit;

namespace Tests.Net
{
    public class WinFormsTests
    {
        [Fact]
        public void BufferedListView_zeigt_Eintraege_gepuffert_an()
        {
            using (var form = new Form { Width = 300, Height = 200 }) {
                var lv = new BufferedListView { Dock = DockStyle.Fill, View = View.Details };
                lv.Columns.Add("Name", 200);
                lv.Items.Add("Müller");
                lv.Items.Add("Meier");
                form.Controls.Add(lv);
                form.Show();
                // DoEvents lets the form create its handles and process the first paint messages.
                Application.DoEvents();

                // GetStyle is protected on Control, so it is called through reflection.
                var gepuffert = typeof(Control).GetMethod("GetStyle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Assert.True((bool)gepuffert.Invoke(lv, new object[] { ControlStyles.OptimizedDoubleBuffer }));
                Assert.Equal(new[] { "Müller", "Meier" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                using (var bild = new Bitmap(lv.Width, lv.Height)) {
                    // Pumps messages for about 200 ms so the list has painted before the screen is
                    // copied.
                    for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    // CopyFromScreen captures what is on screen at the list's position, not what
                    // the control would render offscreen.
                    using (var g = Graphics.FromImage(bild)) g.CopyFromScreen(lv.PointToScreen(Point.Empty), Point.Empty, bild.Size);
                    // The bottom-right corner lies below the two items, so it shows the plain
                    // background colour.
                    Color hintergrund = bild.GetPixel(lv.Width - 5, lv.Height - 5);
                    int schrift = 0;
                    Rectangle zeile = lv.Items[0].Bounds;
                    for (int x = zeile.Left; x < zeile.Right; x++)
                        for (int y = zeile.Top; y < zeile.Bottom; y++)
                            if (bild.GetPixel(x, y) != hintergrund) schrift++;
                    // More than 20 differing pixels in the first row count as text having been
                    // drawn there.
                    Assert.True(schrift > 20, "die erste Zeile ist leer gezeichnet");
                }
            }
        }
    }
}
