using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace RaldeNo.SharePoint.PTWebPart.Tests
{
    // Renders pages through ASP.NET itself, in an application made from a folder's App_Data and
    // pages, with the web part and the SharePoint stand-in in its bin.
    public class PageHost : MarshalByRefObject
    {
        public static PageHost Start(string folder)
        {
            string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-" + Path.GetFileName(folder));
            if (Directory.Exists(app))
                Directory.Delete(app, true);
            Directory.CreateDirectory(Path.Combine(app, "bin"));
            Directory.CreateDirectory(Path.Combine(app, "App_Data"));
            File.Copy(Path.Combine(folder, "App_Data", "content.xml"), Path.Combine(app, "App_Data", "content.xml"));
            foreach (string page in Directory.GetFiles(folder, "*.aspx"))
                File.Copy(page, Path.Combine(app, Path.GetFileName(page)));
            foreach (var type in new[] { typeof(PageHost), typeof(WebParts.PTWebPart.PTWebPart), typeof(Microsoft.SharePoint.SPContext) })
                File.Copy(type.Assembly.Location, Path.Combine(app, "bin", Path.GetFileName(type.Assembly.Location)));
            return (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", app);
        }

        // Writes the page first where markup is given.
        public string Render(string page, string markup)
        {
            if (markup != null)
                File.WriteAllText(Path.Combine(HttpRuntime.AppDomainAppPath, page), markup);
            var output = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", output));
            return output.ToString();
        }
    }
}
