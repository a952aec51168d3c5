// Stand-in for RAGENativeUI's menus. Not the real RAGENativeUI: a menu is driven by the keys of
// the tick and drawn to stdout as text whenever it opens or changes.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GameHost;
using RAGENativeUI.Elements;
using Rage;

namespace RAGENativeUI
{
    public class MenuPool
    {
        private readonly List<UIMenu> _menus = new List<UIMenu>();

        public void Add(UIMenu menu) => _menus.Add(menu);

        public UIMenu AddSubMenu(UIMenu parent, string text)
        {
            var item = new UIMenuItem(text, "");
            var child = new UIMenu(parent.Title, text) { ParentMenu = parent };
            parent.AddItem(item);
            parent.SubMenus[item] = child;
            Add(child);
            return child;
        }

        /// <summary>
        /// Handles keys for the first visible menu only and draws nothing per tick; RAGENativeUI's
        /// ProcessMenus draws and processes every visible menu each frame.
        /// </summary>
        public void ProcessMenus() => _menus.FirstOrDefault(m => m.Visible)?.ProcessKeys();
    }

    public class UIMenu
    {
        internal readonly Dictionary<UIMenuItem, UIMenu> SubMenus = new Dictionary<UIMenuItem, UIMenu>();
        private bool _visible;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        internal string Title { get; }
        internal string Subtitle { get; }
        public List<UIMenuItem> MenuItems { get; } = new List<UIMenuItem>();
        internal int CurrentSelection { get; set; }

        internal UIMenu ParentMenu { get; set; }
        internal Color BannerColor { get; private set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (value == _visible) return;
                _visible = value;
                if (value) Draw();
                else Host.Print("menu", Title + " - " + Subtitle + " closed");
            }
        }

        /// <summary>
        /// Only stores the colour, which nothing here reads; RAGENativeUI draws the menu banner in
        /// it.
        /// </summary>
        public void SetBannerType(Color color) => BannerColor = color;

        public void AddItem(UIMenuItem item) => MenuItems.Add(item);

        public void RefreshIndex() => CurrentSelection = 0;

        public void Clear()
        {
            MenuItems.Clear();
            CurrentSelection = 0;
        }

        internal void ProcessKeys()
        {
            int count = MenuItems.Count;
            UIMenuItem selected = count > 0 ? MenuItems[CurrentSelection % count] : null;
            if (Game.IsKeyDown(Keys.Back))
            {
                if (ParentMenu == null) Visible = false;
                else Open(ParentMenu);
            }
            else if (count > 0 && Game.IsKeyDown(Keys.Up)) Select((CurrentSelection + count - 1) % count);
            else if (count > 0 && Game.IsKeyDown(Keys.Down)) Select((CurrentSelection + 1) % count);
            else if (selected != null && selected.Enabled && Game.IsKeyDown(Keys.Left)) Change(selected.Scroll(-1));
            else if (selected != null && selected.Enabled && Game.IsKeyDown(Keys.Right)) Change(selected.Scroll(1));
            else if (selected != null && selected.Enabled && Game.IsKeyDown(Keys.Enter))
            {
                selected.Activate(this);
                if (SubMenus.TryGetValue(selected, out UIMenu child)) Open(child);
                else if (Visible) Draw();
            }
        }

        private void Open(UIMenu other)
        {
            _visible = false;
            other.Visible = true;
        }

        private void Select(int index)
        {
            CurrentSelection = index;
            Draw();
        }

        private void Change(bool changed)
        {
            if (changed) Draw();
        }

        internal void Draw()
        {
            Host.Print("menu", Title + " - " + Subtitle);
            for (int i = 0; i < MenuItems.Count; i++)
            {
                UIMenuItem item = MenuItems[i];
                string line = (i == CurrentSelection ? "> " : "  ") + item.Describe();
                if (SubMenus.ContainsKey(item)) line += " >>";
                if (!string.IsNullOrEmpty(item.RightLabel)) line += "  [" + item.RightLabel + "]";
                if (!item.Enabled) line += "  (disabled)";
                Host.Print("menu", line);
            }
        }
    }
}

namespace RAGENativeUI.Elements
{
    public delegate void ItemActivatedEvent(UIMenu sender, UIMenuItem selectedItem);

    public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool isChecked);

    public delegate void ItemScrollerEvent(UIMenuItem sender, int oldIndex, int newIndex);

    public class UIMenuItem
    {
        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; }
        internal string Description { get; }
        public string RightLabel { get; set; }
        public bool Enabled { get; set; } = true;

        public event ItemActivatedEvent Activated;

        internal virtual void Activate(UIMenu menu) => Activated?.Invoke(menu, this);

        internal virtual bool Scroll(int step) => false;

        internal virtual string Describe() => Text;
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description) : base(text, description)
        {
            Checked = check;
        }

        public bool Checked { get; set; }

        public event ItemCheckboxEvent CheckboxEvent;

        internal override void Activate(UIMenu menu)
        {
            Checked = !Checked;
            CheckboxEvent?.Invoke(this, Checked);
        }

        internal override string Describe() => (Checked ? "[x] " : "[ ] ") + Text;
    }

    public class UIMenuListScrollerItem<T> : UIMenuItem
    {
        private readonly List<T> _items;

        public UIMenuListScrollerItem(string text, string description, IEnumerable<T> items) : base(text, description)
        {
            _items = items.ToList();
        }

        public int Index { get; set; }

        public event ItemScrollerEvent IndexChanged;

        internal override bool Scroll(int step)
        {
            if (_items.Count == 0) return false;
            int old = Index;
            Index = (Index + step + _items.Count) % _items.Count;
            IndexChanged?.Invoke(this, old, Index);
            return true;
        }

        internal override string Describe() => Text + " < " + (_items.Count > 0 ? _items[Index].ToString() : "") + " >";
    }
}
