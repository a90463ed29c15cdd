// Stand-in for SharePoint, which can't be had here: the members of Microsoft.SharePoint that the web
// part calls. The site collection, its webs, their lists and items are read from the web
// application's App_Data/content.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // One context a request: the web is the innermost one that the request's path falls in.
        public static SPContext Current
        {
            get
            {
                var http = HttpContext.Current;
                var context = (SPContext)http.Items[typeof(SPContext)];
                if (context != null)
                    return context;

                var site = new SPSite(XDocument.Load(http.Server.MapPath("~/App_Data/content.xml")).Root);
                string url = http.Request.Path;
                SPWeb web;
                while ((web = site.OpenWeb(url)) == null)
                    url = url.Substring(0, url.LastIndexOf('/'));

                context = new SPContext { Site = site, Web = web };
                http.Items[typeof(SPContext)] = context;
                return context;
            }
        }
    }

    public class SPSite
    {
        private readonly XElement _content;

        internal SPSite(XElement content)
        {
            _content = content;
            Url = (string)content.Attribute("url");
        }

        // The absolute URL of the site collection, for example http://127.0.0.1:8080.
        internal string Url { get; private set; }

        // A server-relative URL, or one relative to the site collection; null where no web has it.
        public SPWeb OpenWeb(string url)
        {
            if (!url.StartsWith("/"))
                url = new Uri(Url).AbsolutePath.TrimEnd('/') + "/" + url;

            var web = _content.Elements("web").FirstOrDefault(w => ((string)w.Attribute("url")).TrimEnd('/').Equals(url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            return (web == null) ? null : new SPWeb(this, web);
        }
    }

    public class SPWeb
    {
        internal SPWeb(SPSite site, XElement content)
        {
            Site = site;
            ServerRelativeUrl = (string)content.Attribute("url");
            Lists = content.Elements("list").Select(list => new SPList(this, list)).ToList();
        }

        internal SPSite Site { get; private set; }
        internal string ServerRelativeUrl { get; private set; }
        public List<SPList> Lists { get; private set; }

        // The web's content was read whole when it was opened: nothing is left open to release.
        public void Close()
        {
        }
    }

    public class SPList
    {
        private readonly List<SPListItem> _items;

        internal SPList(SPWeb web, XElement content)
        {
            Web = web;
            Title = (string)content.Attribute("title");
            RootFolderUrl = (string)content.Attribute("url");
            _items = content.Elements("item").Select((item, index) => new SPListItem(this, item, index + 1)).ToList();
        }

        internal SPWeb Web { get; private set; }
        internal string RootFolderUrl { get; private set; }
        public string Title { get; private set; }

        public string ParentWebUrl
        {
            get { return Web.ServerRelativeUrl; }
        }

        // Honours the query's first OrderBy FieldRef (Created and Modified compared as dates) and a
        // RowLimit above 0; without OrderBy the list keeps its own order. The lists have no folders,
        // so ViewAttributes change nothing.
        public List<SPListItem> GetItems(SPQuery query)
        {
            IEnumerable<SPListItem> items = _items;
            var orderBy = XElement.Parse("<Query>" + query.Query + "</Query>").Elements("OrderBy").Elements("FieldRef").FirstOrDefault();
            if (orderBy != null)
            {
                string field = (string)orderBy.Attribute("Name");
                bool isDate = field == "Created" || field == "Modified";
                Func<SPListItem, IComparable> key = item => isDate ? (IComparable)DateTime.Parse((string)item[field], CultureInfo.InvariantCulture) : (string)item[field];
                items = "FALSE".Equals((string)orderBy.Attribute("Ascending"), StringComparison.OrdinalIgnoreCase) ? items.OrderByDescending(key) : items.OrderBy(key);
            }

            if (query.RowLimit > 0)
                items = items.Take((int)query.RowLimit);

            return items.ToList();
        }

        public SPListItem GetItemById(int id)
        {
            return _items.Single(item => item.ID == id);
        }
    }

    public class SPListItem
    {
        private readonly SPList _list;
        private readonly XElement _content;

        internal SPListItem(SPList list, XElement content, int id)
        {
            _list = list;
            _content = content;
            ID = id;
            UniqueId = Guid.NewGuid();
        }

        public int ID { get; private set; }
        public Guid UniqueId { get; private set; }

        // Relative to the item's web, for example "Pictures/red.png".
        public string Url
        {
            get { return _list.RootFolderUrl + "/" + this["Name"]; }
        }

        public string Title
        {
            get { return (string)this["Title"]; }
        }

        // A field's value, null where it has none; NameOrTitle is the file name.
        public object this[string fieldName]
        {
            get { return (string)_content.Attribute(fieldName == "NameOrTitle" ? "Name" : fieldName); }
        }

        public object this[Guid fieldId]
        {
            get
            {
                if (fieldId == SPBuiltInFieldId.Title)
                    return this["Title"];
                if (fieldId == SPBuiltInFieldId.NameOrTitle)
                    return this["NameOrTitle"];
                if (fieldId == SPBuiltInFieldId.EncodedAbsThumbnailUrl)
                    return new Uri(new Uri(_list.Web.Site.Url), _list.ParentWebUrl.TrimEnd('/') + "/" + Url).AbsoluteUri;
                throw new ArgumentException("No such field: " + fieldId);
            }
        }
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid Title = Guid.NewGuid();
        public static readonly Guid NameOrTitle = Guid.NewGuid();
        public static readonly Guid EncodedAbsThumbnailUrl = Guid.NewGuid();
    }

    public class SPQuery
    {
        public string ViewAttributes { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}
