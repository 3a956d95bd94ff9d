/*
 * Models a home page and its placed items, read and written through the owning Bunny handle's
 * Request method. Construction loads the page at URI and parses each movable div into a HomeItem;
 * setting Top, Left or ZIndex on an item from Items flags it, and Save POSTs the flagged items of
 * the account's own home, then reloads the list, replacing every HomeItem object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Habbo
{
    public enum HomeType
    {
        HabboHome,
        GroupHome
    }
    public enum HomeItemType
    {
        Widget,
        Sticker
    }

    public class Home
    {
        private int _id = -1;
        private string _name = String.Empty;
        private Bunny _habbo = null;
        private HomeType _type = HomeType.HabboHome;

        private List<HomeItem> _items = null;

        public int ID
        {
            get { return this._id; }
        }
        public string Name
        {
            get { return this._name; }
        }
        public HomeType Type
        {
            get { return this._type; }
        }
        /// <summary>
        /// Returns a new array on each read, but its elements are the same HomeItem objects Save
        /// walks, so setting Top, Left or ZIndex on them is what Save sends.
        /// </summary>
        public HomeItem[] Items
        {
            get { return this._items.ToArray(); }
        }
        public string URI
        {
            // Builds a relative address from type and ID: HabboHome with ID 42 gives home/42/id,
            // GroupHome with ID 42 gives groups/42/id.
            get
            {
                StringBuilder u = new StringBuilder();
                if (this._type == HomeType.HabboHome)
                    u.Append("home");
                if (this._type == HomeType.GroupHome)
                    u.Append("groups");
                u.Append('/');
                u.Append(this._id);
                if (this._type == HomeType.HabboHome)
                    u.Append("/id");
                if (this._type == HomeType.GroupHome)
                    u.Append("/id");
                return u.ToString();
            }
        }
        public Bunny Habbo
        {
            get { return this._habbo; }
        }

        /// <summary>
        /// For a HabboHome whose ID equals the handle's AccountId, requests the edit-start page for
        /// that ID, then POSTs the edited items; a HabboHome of another account sends nothing, a
        /// GroupHome throws, and every path that returns reloads.
        /// </summary>
        public void Save()
        {
            if (this.Type == HomeType.HabboHome)
            {
                if (this.ID == Habbo.AccountId)
                {
                    Habbo.Request(Bunny.URL_HOME_EDIT_START + "/" + this.ID.ToString());
                    StringBuilder s = new StringBuilder(), w = new StringBuilder(), q = new StringBuilder();
                    foreach (HomeItem i in this._items)
                    {
                        if (i.IsModified)
                        {
                            // Any item that is not a Widget goes into the sticker list. An item
                            // with ID 7, Top 10, Left 20 and ZIndex 3 adds 7:10,20,3/ to it.
                            StringBuilder p = s;
                            if (i.ItemType == HomeItemType.Sticker)
                                p = s;
                            if (i.ItemType == HomeItemType.Widget)
                                p = w;
                            p.Append(i.ID.ToString());
                            p.Append(':');
                            p.Append(i.Top.ToString());
                            p.Append(',');
                            p.Append(i.Left.ToString());
                            p.Append(',');
                            p.Append(i.ZIndex.ToString());
                            p.Append('/');
                        }
                    }
                    if (s.Length > 0)
                    {
                        // An ampersand goes only between parameters, giving for example
                        // stickers=7:10,20,3/&widgets=5:0,0,1/.
                        if (q.Length > 0)
                            q.Append('&');
                        q.Append("stickers=");
                        q.Append(s);
                    }
                    if (w.Length > 0)
                    {
                        if (q.Length > 0)
                            q.Append('&');
                        q.Append("widgets=");
                        q.Append(w);
                    }
                    // With no edited items there is no POST, though the edit-start request has
                    // already been made.
                    if (q.Length > 0)
                    {
                        Habbo.Request(Bunny.URL_HOME_EDIT_SAVE, PageType.HTTP, RequestType.POST, q.ToString(), true);
                    }
                }
            }
            else
                throw new NotImplementedException("Only habbo homes are supported in this version.");
            // The reload builds new HomeItem objects with cleared flags, so items taken from Items
            // before Save are no longer in the list and later edits to them are not sent.
            this.UpdateItems();
        }

        internal Home(Bunny Handle, HomeType Type, int ID, string Name)
        {
            this._type = Type;
            this._habbo = Handle;
            this._id = ID;
            this._name = Name;
            this.UpdateItems();
        }

        /// <summary>
        /// Requests the page at URI, turns every matched movable div into a HomeItem, then swaps in
        /// the new list in one assignment. For example, a div with class movable sticker s_star, id
        /// sticker-12 and style left: 10px; top: 20px; z-index: 3 gives a Sticker named s_star with
        /// ID 12, Left 10, Top 20 and ZIndex 3.
        /// </summary>
        private void UpdateItems()
        {
            List<HomeItem> items = new List<HomeItem>();

            Regex idRegex = new Regex("id=\"\\w+?-(\\d+?)\"", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Regex styleRegex = new Regex("style=\"([\\w\\d;\\-:\\s]+?)\"", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // A z-index declaration is captured under the name index, since the hyphen is not a
            // word character.
            Regex declarationRegex = new Regex("(\\w+?): ([\\-\\d]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Group 1 is the kind, group 2 the name and group 3 the remaining attributes; the
            // closing > must not directly follow a slash.
            Regex itemRegex = new Regex("<div class=\"movable (\\w+?) (\\w+?)\" (.*?)(?<!/)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            String page = this.Habbo.Request(this.URI);

            MatchCollection itemMatches = itemRegex.Matches(page);

            Match styleMatch;
            MatchCollection declarations;
            Match idMatch;
            int top, left, zIndex, id;
            String style, kind, name;
            HomeItemType type;
            foreach (Match itemMatch in itemMatches)
            {
                // Reset for each div, so a missing id or style, or a missing top, left or z-index
                // declaration, leaves 0.
                top = 0;
                left = 0;
                zIndex = 0;
                id = 0;
                style = "";
                kind = itemMatch.Groups[1].Value;
                name = itemMatch.Groups[2].Value;
                type = HomeItemType.Widget;
                styleMatch = styleRegex.Match(itemMatch.Groups[3].Value);
                if (styleMatch.Success)
                    style = styleMatch.Groups[1].Value;

                idMatch = idRegex.Match(itemMatch.Groups[3].Value);
                if (idMatch.Success)
                    id = Convert.ToInt32(idMatch.Groups[1].Value);

                declarations = declarationRegex.Matches(style);
                foreach (Match declaration in declarations)
                {
                    if (declaration.Groups[1].Value == "top")
                        top = Convert.ToInt32(declaration.Groups[2].Value);
                    if (declaration.Groups[1].Value == "left")
                        left = Convert.ToInt32(declaration.Groups[2].Value);
                    if (declaration.Groups[1].Value == "index")
                        zIndex = Convert.ToInt32(declaration.Groups[2].Value);
                }
                // A kind other than widget or sticker keeps the Widget default.
                if (kind == "widget")
                    type = HomeItemType.Widget;
                if (kind == "sticker")
                    type = HomeItemType.Sticker;
                items.Add(new HomeItem(this, type, name, id, zIndex, top, left));
            }
            this._items = items;
        }
    }
    public class HomeItem
    {
        private Home _home = null;

        private string _name = String.Empty;
        private int _id = -1;
        private int _zIndex = -1;
        private int _top = -1;
        private int _left = -1;
        private bool _edited = false;

        private HomeItemType _itemType = HomeItemType.Widget;

        /// <summary>
        /// The only flag Save checks; nothing resets it on an existing object, and Save's entries
        /// carry ID, Top, Left and ZIndex but not Name.
        /// </summary>
        internal bool IsModified { get { return this._edited; } }
        public HomeItemType ItemType { get { return this._itemType; } }
        public string Name
        {
            get { return this._name; }
            set { this._name = value; this._edited = true; }
        }
        public int ID
        {
            get { return this._id; }
        }
        public int Top
        {
            get { return this._top; }
            set { this._top = value; this._edited = true; }
        }
        public int Left
        {
            get { return this._left; }
            set { this._left = value; this._edited = true; }
        }
        public int ZIndex
        {
            get { return this._zIndex; }
            set { this._zIndex = value; this._edited = true; }
        }
        public Home Home
        {
            get { return this._home; }
        }
        internal HomeItem(Home Owner, HomeItemType Type, string Name, int ID, int Z, int Top, int Left)
        {
            this._home = Owner;
            this._itemType = Type;
            this._name = Name;
            this._id = ID;
            this._zIndex = Z;
            this._top = Top;
            this._left = Left;
        }
    }
}
