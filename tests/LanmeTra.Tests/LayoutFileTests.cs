using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LanmeTra.Tests
{
    public class LayoutFileTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;

        [Fact]
        public void LoadReadsTemplateItemsAndEscapes()
        {
            string path = TestData.NewPath("layout-live.dklayout");
            // Fields are split by '|'. In text, \p stands for '|', \n for a newline and \\ for a
            // backslash.
            File.WriteAllLines(path, new[]
            {
                "TEMPLATE|Live|900|400",
                "ITEM|PlayLive|Button|10|20|60|30|Via\\pvai\\nora|Segoe UI|9.5|1|Left|#FF0000|White",
                "ITEM|Nota|Label|x|5|40|20|c:\\\\dir|Arial|8|0|Centro|nocolour|#00FF00",
                "ITEM|Corta|Button|1|2"
            });

            string template; Size canvas; List<LayoutPreviewItem> items;
            LayoutPreviewFile.Load(path, out template, out canvas, out items);

            Assert.Equal("Live", template);
            Assert.Equal(new Size(900, 400), canvas);
            Assert.Equal(2, items.Count);
            Assert.Equal(new Rectangle(10, 20, 60, 30), items[0].Bounds);
            Assert.Equal("Via|vai\nora", items[0].Text);
            Assert.Equal(9.5f, items[0].FontSize);
            Assert.True(items[0].Bold);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), items[0].ForeColor.ToArgb());
            // A non-numeric X such as "x" reads as 0.
            Assert.Equal(0, items[1].Bounds.X);
            Assert.Equal("c:\\dir", items[1].Text);
            // An unknown colour name falls back to Black.
            Assert.Equal(Color.Black, items[1].ForeColor);
        }
    
        [Fact]
        public void EditorSaveReadsBackThroughTheLoader()
        {
            string path = TestData.NewPath("layout-live.dklayout");
            File.WriteAllLines(path, new[] { "TEMPLATE|Live|900|400", "ITEM|PlayLive|Button|10|20|60|30|Via|Segoe UI|9.5|1|Left|#FF0000|White" });
            using (LayoutEditorForm editor = new LayoutEditorForm(path))
            {
                // A pipe, CRLF and a trailing backslash must all survive the escaping on save.
                editor.Items[0].Text = "Via|vai\r\nora\\";
                editor.Items.Add(new LayoutEditorItem { Name = "Nota", Type = "Label", Text = "riga 1\nriga 2", X = 5, Y = 6, W = 70, H = 22, FontName = "Arial", FontSize = 10.25f, Alignment = "Right", ForeColor = Color.Navy, BackColor = Color.Yellow });
                editor.Save(path);
            }

            string template; Size canvas; List<LayoutPreviewItem> items;
            LayoutPreviewFile.Load(path, out template, out canvas, out items);

            Assert.Equal("Live", template);
            Assert.Equal(new Size(900, 400), canvas);
            Assert.Equal(new[] { "PlayLive", "Nota" }, items.ConvertAll(i => i.Name));
            Assert.Equal("Via|vai\r\nora\\", items[0].Text);
            Assert.Equal("riga 1\nriga 2", items[1].Text);
            Assert.Equal(new Rectangle(5, 6, 70, 22), items[1].Bounds);
            Assert.Equal(10.25f, items[1].FontSize);
            Assert.Equal("Right", items[1].Align);
            Assert.Equal(Color.Navy.ToArgb(), items[1].ForeColor.ToArgb());
            // Bold is never edited here, so it must come from the loaded line.
            Assert.True(items[0].Bold);
        }

        [Theory]
        [InlineData("layout-player.dklayout", "Player", "PlaylistToggle", "PL", "Play")]
        [InlineData("Layout-Playlist.dklayout", "Playlist", "AggiungiTutti", "< Tutti", "CopiaPreferiti")]
        [InlineData("layout-midi.dklayout", "Midi", "Format1", "Format 0 > 1", "Servizi")]
        public void AMissingFileStartsANewLayoutOfItsTemplateWithTheBuiltInCaptions(string fileName, string template, string item, string caption, string uncaptioned)
        {
            // The file does not exist. The template comes from the file name regardless of letter
            // case, and built-in captions fill the items.
            using (LayoutEditorForm editor = new LayoutEditorForm(TestData.NewPath(fileName)))
            {
                Assert.Equal(template, editor.Template);
                Assert.Equal(caption, editor.Items.Single(i => i.Name == item).Text);
                // An item with no built-in caption shows its own name as its text.
                Assert.Equal(uncaptioned, editor.Items.Single(i => i.Name == uncaptioned).Text);
            }
        }

        [Theory]
        [InlineData(typeof(LiveForm), "_designer", "LayoutItems", "ApplyDesignerLiveScaledBounds")]
        [InlineData(typeof(PlayerForm), "_designer", "LayoutItems", "ApplyDesignerScaledBounds")]
        [InlineData(typeof(MainForm), "_designerPlaylist", "Items", "ApplyDesignerPlaylistScaledBounds")]
        public void DesignerScalingSkipsANamelessItemAndScalesTheOthers(Type formType, string fields, string items, string scale)
        {
            Assert.NotNull(TestData.Root);
            using (Form form = (Form)Activator.CreateInstance(formType))
            {
                Label frame = new Label { Name = "Riquadro" };
                form.Controls.Add(frame);
                form.ClientSize = new Size(800, 400);
                List<LayoutPreviewItem> layout = new List<LayoutPreviewItem>
                {
                    new LayoutPreviewItem { Name = "", Kind = "Label", Bounds = new Rectangle(0, 0, 40, 20), FontName = "Segoe UI", FontSize = 9 },
                    new LayoutPreviewItem { Name = "Riquadro", Kind = "Label", Bounds = new Rectangle(10, 10, 50, 20), FontName = "Segoe UI", FontSize = 9 }
                };
                // The field names are made by joining a prefix to a suffix, so each form keeps the
                // same naming scheme.
                formType.GetField(fields + "LayoutActive", Any).SetValue(form, true);
                formType.GetField(fields + "CanvasSize", Any).SetValue(form, new Size(400, 200));
                formType.GetField(fields + items, Any).SetValue(form, layout);

                formType.GetMethod(scale, Any).Invoke(form, null);

                // The canvas is 400x200 and the client area 800x400, so everything scales by 2:
                // (10,10,50,20) becomes (20,20,100,40). The nameless item is passed over without
                // error.
                Assert.Equal(new Rectangle(20, 20, 100, 40), frame.Bounds);
            }
        }

        [Fact]
        public void ReloadingThePlayerLayoutRaisesEachChoiceOnce()
        {
            using (PlayerForm player = new PlayerForm())
            {
                // After a reload, the handler must fire exactly once for one change.
                player.ReloadLayout();
                List<int> steps = new List<int>();
                player.FontSizeStepChanged += steps.Add;
                ((ComboBox)typeof(PlayerForm).GetField("_fontSize", Any).GetValue(player)).SelectedIndex = 3;
                Assert.Equal(new[] { 1 }, steps);
            }
        }
    }
}
