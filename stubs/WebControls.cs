// Stand-in for SharePoint, which can't be had here: the controls that the web part and a page
// holding it use. Each renders where it stands.
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
    public class CssRegistration : Control
    {
        public string Name { get; set; }
        public string After { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, Name);
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
        }
    }

    public class ScriptLink : Control
    {
        public string Name { get; set; }
        public string Language { get; set; }
        public bool Localizable { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/" + Language);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, Name);
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            writer.RenderEndTag();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    // The zone that a page holds web parts in. Mono's WebPart can't render its own tag (its Direction
    // throws NotImplementedException), so each part is rendered as a div with the part's client id
    // around the part's child controls.
    public class WebPartZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (var part in Controls.OfType<WebPart>())
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Id, part.ClientID);
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                foreach (Control child in part.Controls)
                    child.RenderControl(writer);
                writer.RenderEndTag();
            }
        }
    }
}
