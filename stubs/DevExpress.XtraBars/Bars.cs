// Stand-in for DevExpress.XtraBars (DevExpress WinForms, not served): BarManager, its bars and bar
// items. At EndInit each bar becomes a ToolStrip (the main menu a MenuStrip) in the dock control
// of its side; a click on an item's link raises ItemClick, and a check-style button keeps Down in
// step with its pressed state.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraBars
{
    public enum BarCanDockStyle { Top = 4 }

    public enum BarDockStyle { None, Top }

    public enum BarItemPaintStyle { Standard, CaptionInMenu }

    public enum BarButtonStyle { Default, Check }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class StateAppearances
    {
        public AppearanceObject Pressed { get; } = new AppearanceObject();
    }

    public abstract class BarItem : Component
    {
        protected readonly List<ToolStripItem> Links = new List<ToolStripItem>();

        public string Caption { get; set; } = "";
        public Image Glyph { get; set; }
        public Image LargeGlyph { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public BarItemPaintStyle PaintStyle { get; set; }

        public event ItemClickEventHandler ItemClick;

        /// <summary>A new link (ToolStrip item) for a bar; a caption-in-menu item with a glyph shows only the glyph there.</summary>
        internal ToolStripItem CreateLink()
        {
            // Caption, Glyph and PaintStyle are copied once, so later changes to them do not reach
            // links that already exist in this stub, unlike XtraBars, where links show the item's
            // current settings. LargeGlyph is never used.
            ToolStripItem link = CreateToolStripItem();
            link.Name = Name;
            link.Text = Caption;
            link.ToolTipText = Caption;
            link.Image = Glyph;
            link.DisplayStyle = PaintStyle == BarItemPaintStyle.CaptionInMenu && Glyph != null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
            link.Click += (s, e) => ItemClick?.Invoke(this, new ItemClickEventArgs(this));
            Links.Add(link);
            return link;
        }

        protected abstract ToolStripItem CreateToolStripItem();
    }

    public class BarSubItem : BarItem
    {
        public bool AllowRightClickInMenu { get; set; } = true;

        /// <summary>
        /// The menu item gets no drop-down items here because this stub's BarSubItem has no links
        /// of its own, whereas the XtraBars BarSubItem opens a submenu of its linked items.
        /// </summary>
        protected override ToolStripItem CreateToolStripItem() => new ToolStripMenuItem();
    }

    public class BarButtonItem : BarItem
    {
        private bool down;

        public BorderStyles Border { get; set; }
        public BarButtonStyle ButtonStyle { get; set; }
        public StateAppearances ItemAppearance { get; } = new StateAppearances();
        public StateAppearances ItemInMenuAppearance { get; } = new StateAppearances();

        /// <summary>Pressed state of a check-style button; a click toggles it before ItemClick.</summary>
        public bool Down
        {
            get => down;
            set
            {
                down = value;
                foreach (ToolStripButton button in Links.OfType<ToolStripButton>())
                    button.Checked = value;
            }
        }

        protected override ToolStripItem CreateToolStripItem()
        {
            var button = new ToolStripButton { CheckOnClick = ButtonStyle == BarButtonStyle.Check, Checked = down };
            Color normal = button.BackColor;
            EventHandler showState = (s, e) =>
            {
                down = button.Checked;
                button.BackColor = down && ItemAppearance.Pressed.Options.UseBackColor ? ItemAppearance.Pressed.BackColor : normal;
            };
            button.CheckedChanged += showState;
            showState(button, EventArgs.Empty);
            return button;
        }
    }

    public class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; }
    }

    public class LinksInfo : Collection<LinkPersistInfo>
    {
        public void AddRange(LinkPersistInfo[] links)
        {
            foreach (LinkPersistInfo link in links)
                Add(link);
        }
    }

    public class BarOptions
    {
        public bool DrawDragBorder { get; set; } = true;
        public bool MultiLine { get; set; }
        public bool UseWholeRow { get; set; }
    }

    public class Bar
    {
        public string BarName { get; set; }
        public BarCanDockStyle CanDockStyle { get; set; }
        public int DockCol { get; set; }
        public int DockRow { get; set; }
        public BarDockStyle DockStyle { get; set; }
        public LinksInfo LinksPersistInfo { get; } = new LinksInfo();
        public BarOptions OptionsBar { get; } = new BarOptions();
        public string Text { get; set; }

        internal ToolStrip CreateToolStrip(bool mainMenu)
        {
            ToolStrip strip = mainMenu ? new MenuStrip() : new ToolStrip();
            strip.Name = BarName;
            strip.Text = Text;
            strip.Dock = System.Windows.Forms.DockStyle.Top;
            strip.GripStyle = OptionsBar.DrawDragBorder ? ToolStripGripStyle.Visible : ToolStripGripStyle.Hidden;
            strip.LayoutStyle = OptionsBar.MultiLine ? ToolStripLayoutStyle.Flow : ToolStripLayoutStyle.HorizontalStackWithOverflow;
            strip.Stretch = OptionsBar.UseWholeRow;
            foreach (LinkPersistInfo link in LinksPersistInfo)
                strip.Items.Add(link.Item.CreateLink());
            return strip;
        }
    }

    public class BarDockControl : Panel
    {
    }

    public class Bars : Collection<Bar>
    {
        public void AddRange(Bar[] bars)
        {
            foreach (Bar bar in bars)
                Add(bar);
        }
    }

    public class BarItems : Collection<BarItem>
    {
        public void AddRange(BarItem[] items)
        {
            foreach (BarItem item in items)
                Add(item);
        }
    }

    public class BarDockControls : Collection<BarDockControl>
    {
    }

    public class BarManager : Component, ISupportInitialize
    {
        private int initCount;

        public BarManager(IContainer container)
        {
            container.Add(this);
        }

        public Bars Bars { get; } = new Bars();
        public BarDockControls DockControls { get; } = new BarDockControls();
        public Control Form { get; set; }
        public BarItems Items { get; } = new BarItems();
        public Bar MainMenu { get; set; }
        public int MaxItemId { get; set; }

        public void BeginInit()
        {
            initCount++;
        }

        /// <summary>Puts each docked bar into the dock control of its side (a floating bar is not shown).</summary>
        public void EndInit()
        {
            if (initCount == 0 || --initCount > 0)
                return;
            // DockRow, DockCol and CanDockStyle are ignored: each Top bar goes in Bars order into
            // the first Top dock control, while XtraBars places bars by their row and column.
            foreach (Bar bar in Bars.Where(b => b.DockStyle == BarDockStyle.Top))
            {
                BarDockControl dock = DockControls.FirstOrDefault(d => d.Dock == DockStyle.Top);
                if (dock != null)
                    dock.Controls.Add(bar.CreateToolStrip(bar == MainMenu));
            }
        }
    }
}
