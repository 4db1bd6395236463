/*
 * Holds one layout item's values as plain auto-properties with no validation. Each property
 * carries a Category attribute, so a property grid groups them under three headings.
 */
using System.Drawing;
using System.ComponentModel;

namespace LanmeTra
{
    // Oggetto dati per la PropertyGrid (Inspector)
    internal sealed class LayoutEditorItem
    {
        /// <summary>
        /// X, Y, W and H accept any int. Nothing here keeps W or H positive or inside bounds.
        /// </summary>
        [Category("Posizione")]
        public int X { get; set; }
        [Category("Posizione")]
        public int Y { get; set; }
        [Category("Posizione")]
        public int W { get; set; }
        [Category("Posizione")]
        public int H { get; set; }

        /// <summary>
        /// These strings stay null until assigned.
        /// </summary>
        [Category("Identità")]
        public string Name { get; set; }
        [Category("Identità")]
        public string Type { get; set; }
        [Category("Identità")]
        public string Text { get; set; }

        [Category("Aspetto")]
        public string FontName { get; set; }
        /// <summary>
        /// FontSize defaults to 0 and is not checked.
        /// </summary>
        [Category("Aspetto")]
        public float FontSize { get; set; }
        [Category("Aspetto")]
        public bool Bold { get; set; }
        [Category("Aspetto")]
        public string Alignment { get; set; }
        /// <summary>
        /// Both colors default to Color.Empty until assigned.
        /// </summary>
        [Category("Aspetto")]
        public Color ForeColor { get; set; }
        [Category("Aspetto")]
        public Color BackColor { get; set; }
    }
}
