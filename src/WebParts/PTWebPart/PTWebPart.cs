/*
 * Renders a configurable SharePoint web part that shows the items of one picture list as a
 * thumbnail gallery opened through a lightbox script. OnInit finds the web and the list from the
 * shared SiteUrl and ListTitle settings. CreateChildControls then registers the CSS and scripts
 * and builds a ul of linked thumbnails. The items come from a CAML query built from SortField,
 * SortOrder and RowLimit, or are shuffled in memory when the order is Random. OnUnload closes the
 * web only when OnInit opened it itself.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace RaldeNo.SharePoint.PTWebPart.WebParts.PTWebPart
{
    [ToolboxItemAttribute(false)]
    public class PTWebPart : WebPart
    {
        const string LayoutPath = "/_layouts/RaldeNo.SharePoint.PTWebPart";
        const string ResourceAssembly = "RaldeNo.SharePoint.PTWebPart";
        
        /// <summary>
        /// With ascending true and a property such as "Created", this gives &lt;FieldRef
        /// Name='Created' Ascending='TRUE' /&gt;.
        /// </summary>
        const String QueryCamlOrderByFormatString = "<FieldRef Name='{0}' Ascending='{1}' />";
        const String QueryCamlOrderByTagFormatString = "<OrderBy>{0}</OrderBy>";

        /// <summary>
        /// Stays null when ListTitle is empty or no list matches, and CreateChildControls then
        /// renders nothing.
        /// </summary>
        private SPList _pictureList;
        /// <summary>
        /// Holds either the context web, which the request owns, or a web opened from SiteUrl,
        /// which OnUnload must close.
        /// </summary>
        private SPWeb _site;

        [RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_SiteUrl"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_SiteUrl"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public string SiteUrl { get; set; }

        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_ListTitle"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_ListTitle"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public string ListTitle { get; set; }

        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_SortField"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_SortField"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public SortFieldType SortField { get; set; }

        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_SortOrder"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_SortOrder"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public SortOrderType SortOrder { get; set; }

        /// <summary>
        /// A value of 0 or below means no limit, both in the CAML query and in the random draw.
        /// </summary>
        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_RowLimit"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_RowLimit"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public int RowLimit { get; set; }

        /// <summary>
        /// When true, every link shares one data-lightbox value, so the lightbox pages through all
        /// pictures as one set.
        /// </summary>
        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_ShowAsImageSet"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_ShowAsImageSet"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public bool ShowAsImageSet { get; set; }

        /// <summary>
        /// When false, the page must already supply the jQuery that the lightbox script uses.
        /// </summary>
        [RaldeNo.SharePoint.ComponentModel.SPWebDisplayNameAttribute(ResourceAssembly, "WPDisplayName_IncludeJQuery"), RaldeNo.SharePoint.ComponentModel.SPWebDescriptionAttribute(ResourceAssembly, "WPDescription_IncludeJQuery"), RaldeNo.SharePoint.ComponentModel.SPCategoryAttribute(ResourceAssembly, "SPCategory_Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared)]
        public bool IncludeJQuery { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            if (String.IsNullOrEmpty(this.ListTitle))
                return;
                
            // SiteUrl is resolved within the current site collection; an empty value means the
            // current web, and an absolute URL is opened by its path.
            _site = (String.IsNullOrEmpty(this.SiteUrl)) ? SPContext.Current.Web : SPContext.Current.Site.OpenWeb(ToServerRelativeUrl(this.SiteUrl.Trim()));
            if (_site == null)
                return;

            // Titles are compared trimmed and ignoring case, and the first match in list order
            // wins.
            foreach (SPList list in _site.Lists)
                if (list.Title.Equals(this.ListTitle.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    _pictureList = list;
                    break;
                }
        }

        // OpenWeb takes only server-relative or site-relative URLs.
        private static string ToServerRelativeUrl(string url)
        {
            Uri uri;
            // Only an absolute URL is reduced to its unescaped path, so a path ending in
            // /sites/a%20b becomes "/sites/a b". Relative input is returned unchanged.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url;
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            // The web from SPContext belongs to the request and is left open, so only a web opened
            // from a non-empty SiteUrl is closed.
            if (!String.IsNullOrEmpty(this.SiteUrl) && _site != null)
                _site.Close();
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            try
            {
                if (_pictureList == null)
                    return;

                // Both stylesheets are placed after corev15.css so that their rules come later
                // than the core styles.
                var lightboxCss = new CssRegistration
                {
                    Name = LayoutPath + "/STYLES/lightbox.css",
                    After = "Themable/corev15.css"
                };

                this.Controls.Add(lightboxCss);
                
                var cssLink = new CssRegistration
                {
                    Name = LayoutPath + "/STYLES/PTWebPart.css",
                    After = "Themable/corev15.css"
                };

                this.Controls.Add(cssLink);

                // The jQuery link is added before the lightbox script link, so it is listed first
                // when jQuery is included.
                if (this.IncludeJQuery)
                {
                    var jqLink = new ScriptLink
                    {
                        Name = LayoutPath + "/jquery-1.11.0.min.js",
                        Language = "javascript",
                        Localizable = false
                    };

                    this.Controls.Add(jqLink);
                }

                var jsLink = new ScriptLink
                {
                    Name = LayoutPath + "/lightbox.min.js",
                    Language = "javascript",
                    Localizable = false
                };

                this.Controls.Add(jsLink);
                
                var pictureItemsPanel = new Panel { CssClass = "pt" };
                PopulatePictureItemsPanel(pictureItemsPanel);

                this.Controls.Add(pictureItemsPanel);
            }
            catch (Exception ex)
            {
                // Any failure while building the gallery shows its exception message as plain text
                // in place of the pictures.
                this.Controls.Add(new LiteralControl(ex.Message));
            }
        }

        private void PopulatePictureItemsPanel(Control pictureItemsPanel)
        {
            var items = GetPictureItems(_pictureList);
            if (items.Count == 0)
                return;

            // rootUrl is the scheme, host and port of the current request, and it is used to turn
            // thumbnail URLs on the same host into server-relative paths.
            string rootUrl = this.Page.Request.Url.GetLeftPart(UriPartial.Authority),
                   listParentUrl = _pictureList.ParentWebUrl.TrimEnd("/".ToCharArray());
                
            var ul = new HtmlGenericControl("ul");

            foreach (SPListItem item in items)
            {
                string imageUrl = item[SPBuiltInFieldId.EncodedAbsThumbnailUrl].ToString();
                // A thumbnail URL on another host keeps its full absolute form.
                if (imageUrl.StartsWith(rootUrl))
                    imageUrl = imageUrl.Substring(rootUrl.Length);
                
                var li = new HtmlGenericControl("li");
                li.Attributes.Add("style", "background-image:url('" + imageUrl + "')");
                
                var aLink = new HyperLink
                {
                    NavigateUrl = String.Format("{0}/{1}", listParentUrl, item.Url), 
                    Text = SPEncode.HtmlEncode(item.Title), 
                    ToolTip = item[SPBuiltInFieldId.NameOrTitle].ToString()
                };

                // Items with different data-lightbox values open as separate single-image
                // lightboxes, keyed here by each item's GUID.
                aLink.Attributes.Add("data-lightbox", ShowAsImageSet ? this.ID : item.UniqueId.ToString("D"));
                var title = item[SPBuiltInFieldId.Title];
                // This replaces the NameOrTitle tooltip set above whenever the Title field is
                // non-empty.
                aLink.ToolTip = (title != null && !String.IsNullOrEmpty(title.ToString())) ? title.ToString() : item[SPBuiltInFieldId.NameOrTitle].ToString();
                
                var descr = item["Description"];
                // The caption falls back to the tooltip when the item has no Description, and it
                // is HTML-encoded before it is stored in the attribute.
                aLink.Attributes.Add("data-title", SPEncode.HtmlEncode((descr != null && !String.IsNullOrEmpty(descr.ToString())) ? descr.ToString() : aLink.ToolTip));

                li.Controls.Add(aLink);
                ul.Controls.Add(li);
            }

            pictureItemsPanel.Controls.Add(ul);
        }

        private List<SPListItem> GetPictureItems(SPList list)
        {
            var pictureItems = new List<SPListItem>();

            // Each query result is read again through GetItemById, so the list holds items loaded
            // by ID but kept in the query's order.
            foreach (SPListItem i in list.GetItems(GetDataQuery()))
            {
                pictureItems.Add(list.GetItemById(i.ID));
            }

            // Random order is done here, not in CAML: the query returns every item (no RowLimit is
            // set for Random), then items are drawn without replacement until RowLimit is reached;
            // a RowLimit of 0 or below keeps all items in shuffled order.
            if (SortOrder != SortOrderType.Random)
                return pictureItems;

            var randomItems = new List<SPListItem>();
            var r = new Random();
            int index;

            // The loop draws without replacement: with 5 items and RowLimit 2, it picks an index
            // from 0..4, then one from 0..3, and stops when two items are taken.
            for (int x = pictureItems.Count; x > 0; x--)
            {
                if (this.RowLimit > 0 && randomItems.Count >= RowLimit)
                    break;
                
                index = r.Next(x);
                randomItems.Add(pictureItems[index]);
                pictureItems.RemoveAt(index);
            }

            return randomItems;
        }

        private SPQuery GetDataQuery()
        {
            // A recursive scope makes the query also return items inside the list's folders.
            SPQuery spQuery = new SPQuery
            {
                ViewAttributes = "Scope=\"Recursive\""
            };

            // A Random order gets no OrderBy and no RowLimit, because GetPictureItems shuffles and
            // limits the full result itself.
            if (SortOrder == SortOrderType.Random)
                return spQuery;
                    
            string caml = string.Empty;
            // Name maps to the internal field NameOrTitle, while the other enum values are used as
            // field names, so Modified with Descending gives <OrderBy><FieldRef Name='Modified'
            // Ascending='FALSE' /></OrderBy>.
            var propertyName = (this.SortField == SortFieldType.Name) ? "NameOrTitle" : this.SortField.ToString("G");
                
            AddOrderByCaml(ref caml, propertyName, (SortOrder == SortOrderType.Ascending));

            if (caml.Length > 0)
                caml = String.Format(QueryCamlOrderByTagFormatString, caml);

            if (caml.Length > 0)
                spQuery.Query = caml;
                
            // A RowLimit of 0 or below is never cast to uint, so the query keeps its default
            // limit.
            if (RowLimit > 0)
                spQuery.RowLimit = (uint)this.RowLimit;

            return spQuery;
        }

        private static void AddOrderByCaml(ref string caml, string property, bool ascending)
        {
            if (String.IsNullOrEmpty(property))
                return;
            
            // bool.ToString() gives "True" or "False", and it is upper-cased to the TRUE or FALSE
            // written in the CAML.
            caml += String.Format(QueryCamlOrderByFormatString, property, ascending.ToString().ToUpper());
        }

        /// <summary>
        /// The Name value is turned into NameOrTitle by GetDataQuery, and the other names double as
        /// field names.
        /// </summary>
        public enum SortFieldType
        {
            Name,
            Title,
            Created,
            Modified
        }

        /// <summary>
        /// Random skips the CAML sort and makes GetPictureItems shuffle the items in memory.
        /// </summary>
        public enum SortOrderType
        {
            Ascending,
            Descending,
            Random
        }
    }
}
