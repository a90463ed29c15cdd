/*
 * Render the web part inside pages of an ASP.NET application hosted by PageHost, then check the
 * HTML. Each test writes its settings as the part's attributes into a page of its own, and
 * Pictures pulls each gallery item out of the HTML by regular expression. The tests check
 * filtering, sorting, random draws, lightbox registration and grouping, the choice of web,
 * failures, and the tool pane's resource texts. The last test hosts the example folder instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls.WebParts;
using RaldeNo.SharePoint.PTWebPart.Resources;
using Xunit;

namespace RaldeNo.SharePoint.PTWebPart.Tests
{
    public class PTWebPartTests
    {
        /// <summary>
        /// {0} takes the part's settings as attributes, and the ID "Gallery" becomes the id of the
        /// div that the zone renders around the part.
        /// </summary>
        const string PageMarkup = "<%@ Page Language=\"C#\" %>\n"
            + "<%@ Register TagPrefix=\"WebPartPages\" Namespace=\"Microsoft.SharePoint.WebPartPages\" Assembly=\"Microsoft.SharePoint\" %>\n"
            + "<%@ Register TagPrefix=\"PT\" Namespace=\"RaldeNo.SharePoint.PTWebPart.WebParts.PTWebPart\" Assembly=\"RaldeNo.SharePoint.PTWebPart\" %>\n"
            + "<WebPartPages:WebPartZone runat=\"server\"><PT:PTWebPart ID=\"Gallery\" runat=\"server\" {0} /></WebPartPages:WebPartZone>";

        /// <summary>
        /// Started once, when the class is first used, from the folder that held this source file
        /// at compile time.
        /// </summary>
        static readonly PageHost Site = PageHost.Start(Folder());
        static int _pages;

        static string Folder([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        static string Render(string settings)
        {
            // Numbering the pages as Page1.aspx, Page2.aspx and so on gives each render its own
            // page file and its own markup.
            return Site.Render("Page" + (++_pages) + ".aspx", String.Format(PageMarkup, settings));
        }

        // Each picture's link attributes, with its thumbnail and link text.
        static List<Dictionary<string, string>> Pictures(string html)
        {
            // Lazy groups match each li apart. For example, url(&#39;/Pictures/a.png&#39;)
            // followed by <a href="/Pictures/a.png" title="Apple">Apple</a> yields thumbnail
            // "/Pictures/a.png", href, title and text "Apple".
            return Regex.Matches(html, "<li style=\"background-image:url\\(&#39;(.*?)&#39;\\)\"><a (.*?)>(.*?)</a></li>").Cast<Match>().Select(li =>
            {
                // [\w-]+ also catches hyphenated names such as data-title and data-lightbox, and
                // ToDictionary throws on a repeated attribute name.
                var picture = Regex.Matches(li.Groups[2].Value, "([\\w-]+)=\"(.*?)\"").Cast<Match>().ToDictionary(a => a.Groups[1].Value, a => a.Groups[2].Value);
                picture["thumbnail"] = li.Groups[1].Value;
                picture["text"] = li.Groups[3].Value;
                return picture;
            }).ToList();
        }

        static string[] Files(string html)
        {
            // For example, an href of "/sub/Photos/d.png" gives "d.png".
            return Pictures(html).Select(p => Path.GetFileName(p["href"])).ToArray();
        }

        [Fact]
        public void Gallery_ShowsEachPictureOfTheListNamedInAnyCase()
        {
            // The title has surrounding spaces and a different case from the list's "Pictures",
            // and it must still find that list.
            var pictures = Pictures(Render("ListTitle=\" pictures  \""));

            Assert.Equal(new[] { "/Pictures/a.png", "/Pictures/b.png", "/Pictures/c.png" }, pictures.Select(p => p["thumbnail"]));
            Assert.Equal(new[] { "/Pictures/a.png", "/Pictures/b.png", "/Pictures/c.png" }, pictures.Select(p => p["href"]));
            // The link text is the encoded title and is empty where an item has none, while the
            // title attribute falls back to the file name c.png.
            Assert.Equal(new[] { "Apple", "Bread &amp; Butter", "" }, pictures.Select(p => p["text"]));
            Assert.Equal(new[] { "Apple", "Bread &amp; Butter", "c.png" }, pictures.Select(p => p["title"]));
            Assert.Equal(new[] { "Apple", "Breakfast", "c.png" }, pictures.Select(p => p["data-title"]));
        }

        [Fact]
        public void Sorting_FollowsSortFieldAndOrderAndStopsAtRowLimit()
        {
            Assert.Equal(new[] { "c.png", "b.png", "a.png" }, Files(Render("ListTitle=\"Pictures\" SortField=\"Name\" SortOrder=\"Descending\"")));
            // Ordering by Created compares dates, so the content's dates put c before a, and
            // RowLimit 2 then cuts off the rest.
            Assert.Equal(new[] { "c.png", "a.png" }, Files(Render("ListTitle=\"Pictures\" SortField=\"Created\" SortOrder=\"Ascending\" RowLimit=\"2\"")));
        }

        /// <summary>
        /// A limit of 2 draws two pictures, while 0 and -1 both show all three pictures.
        /// </summary>
        [Theory]
        [InlineData(2, 2)]
        [InlineData(0, 3)]
        [InlineData(-1, 3)]
        public void Random_DrawsRowLimitPicturesNoneTwice(int rowLimit, int count)
        {
            var files = Files(Render("ListTitle=\"Pictures\" SortOrder=\"Random\" RowLimit=\"" + rowLimit + "\""));

            Assert.Equal(count, files.Length);
            // A count of distinct files equal to the length means no picture is drawn twice.
            Assert.Equal(count, files.Distinct().Count());
        }

        [Fact]
        public void Lightbox_IsRegisteredAndGroupsThePicturesAsAskedFor()
        {
            string set = Render("ListTitle=\"Pictures\" ShowAsImageSet=\"true\" IncludeJQuery=\"true\"");
            string single = Render("ListTitle=\"Pictures\"");

            Assert.Contains("href=\"/_layouts/RaldeNo.SharePoint.PTWebPart/STYLES/lightbox.css\"", single);
            Assert.Contains("href=\"/_layouts/RaldeNo.SharePoint.PTWebPart/STYLES/PTWebPart.css\"", single);
            Assert.Contains("src=\"/_layouts/RaldeNo.SharePoint.PTWebPart/lightbox.min.js\"", single);
            Assert.DoesNotContain("jquery", single);
            // IndexOf returns -1 where jQuery is missing, which fails the lower bound. The upper
            // bound makes jQuery come before the lightbox script.
            Assert.InRange(set.IndexOf("src=\"/_layouts/RaldeNo.SharePoint.PTWebPart/jquery-1.11.0.min.js\""), 0, set.IndexOf("lightbox.min.js"));
            Assert.All(Pictures(set), p => Assert.Equal("Gallery", p["data-lightbox"]));
            // Without an image set, each link gets its own group. Guid.Parse throws on anything
            // that isn't a GUID, and three distinct values mean no two pictures share a group.
            Assert.Equal(3, Pictures(single).Select(p => Guid.Parse(p["data-lightbox"])).Distinct().Count());
        }

        [Fact]
        public void SiteUrl_ShowsTheListOfThatWeb()
        {
            foreach (string siteUrl in new[] { "sub", "http://127.0.0.1/sub" })
            {
                // A relative and an absolute site URL must both reach the web /sub, and
                // Assert.Single fails unless exactly one picture, d.png, comes back.
                var dog = Assert.Single(Pictures(Render("SiteUrl=\"" + siteUrl + "\" ListTitle=\"Photos\"")));

                Assert.Equal("/sub/Photos/d.png", dog["href"]);
            }
        }

        [Fact]
        public void NothingIsShownWithoutTheList_AndAFailureShowsItsMessage()
        {
            // No list title, an unknown list and an unknown web must each leave the part's div
            // empty.
            foreach (string settings in new[] { "", "ListTitle=\"Nowhere\"", "SiteUrl=\"/nowhere\" ListTitle=\"Pictures\"" })
                Assert.Matches("<div id=\"Gallery\">\\s*</div>", Render(settings));

            string broken = Render("ListTitle=\"Broken\"");
            // Rendering the list "Broken" throws, and the exception's message is written into the
            // part's div after its scripts.
            Assert.Matches("</script>Object reference not set to an instance of an object\\s*</div>", broken);
        }

        [Fact]
        public void ToolPane_NamesEverySettingFromTheResources()
        {
            var settings = TypeDescriptor.GetProperties(typeof(WebParts.PTWebPart.PTWebPart));
            foreach (string name in new[] { "SiteUrl", "ListTitle", "SortField", "SortOrder", "RowLimit", "ShowAsImageSet", "IncludeJQuery" })
            {
                var attributes = settings[name].Attributes;
                // TypeDescriptor returns the attributes on the property, so DisplayName and
                // Description here run the overrides that read the part's resources.
                Assert.Equal(RaldeNo_SharePoint_PTWebPart.ResourceManager.GetString("WPDisplayName_" + name), ((WebDisplayNameAttribute)attributes[typeof(WebDisplayNameAttribute)]).DisplayName);
                Assert.Equal(RaldeNo_SharePoint_PTWebPart.ResourceManager.GetString("WPDescription_" + name), ((WebDescriptionAttribute)attributes[typeof(WebDescriptionAttribute)]).Description);
                Assert.Equal("Configuration", settings[name].Category);
            }

            // Pinning one literal text stops the comparisons above from passing with both sides
            // null.
            Assert.Equal("Sort field", RaldeNo_SharePoint_PTWebPart.WPDisplayName_SortField);
        }

        [Fact]
        public void Example_PageShowsTheGallery()
        {
            // Passing null markup renders the example's own Default.aspx unchanged.
            string html = PageHost.Start(Path.Combine(Folder(), "..", "example")).Render("Default.aspx", null);

            Assert.Equal(4, Pictures(html).Count);
        }
    }
}
