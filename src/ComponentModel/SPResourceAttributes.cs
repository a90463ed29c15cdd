/*
 * Attributes that give a web part setting its category, display name and description by looking up
 * the key passed to the constructor in the resources of the named assembly. Each constructor hands
 * the key to its base class, which stores it, and keeps the assembly name. Each override then
 * passes that stored key, with the assembly, to SPResources.GetString whenever the text is read.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Web.UI.WebControls.WebParts;

namespace RaldeNo.SharePoint.ComponentModel
{
    // The tool pane's category, display name and description of a setting, each the text that its
    // key names in the resources "<assembly>.Resources.<assembly>" of the named assembly, in the
    // current UI culture.
    internal static class SPResources
    {
        internal static string GetString(string assembly, string key)
        {
            // A new ResourceManager is built on every call, so nothing is cached between reads,
            // and Assembly.Load throws where the named assembly can't be found.
            var resources = new ResourceManager(assembly + ".Resources." + assembly, Assembly.Load(assembly));
            return resources.GetString(key, CultureInfo.CurrentUICulture);
        }
    }

    public sealed class SPCategoryAttribute : CategoryAttribute
    {
        private readonly string _assembly;

        public SPCategoryAttribute(string assembly, string key) : base(key)
        {
            _assembly = assembly;
        }

        /// <summary>
        /// CategoryAttribute calls this with the key given to base the first time Category is read,
        /// and falls back to the key itself where this returns null.
        /// </summary>
        protected override string GetLocalizedString(string value)
        {
            return SPResources.GetString(_assembly, value);
        }
    }

    public sealed class SPWebDisplayNameAttribute : WebDisplayNameAttribute
    {
        private readonly string _assembly;

        public SPWebDisplayNameAttribute(string assembly, string key) : base(key)
        {
            _assembly = assembly;
        }

        public override string DisplayName
        {
            // DisplayNameValue is the key passed to base, so the resource is read again on every
            // get.
            get { return SPResources.GetString(_assembly, DisplayNameValue); }
        }
    }

    public sealed class SPWebDescriptionAttribute : WebDescriptionAttribute
    {
        private readonly string _assembly;

        public SPWebDescriptionAttribute(string assembly, string key) : base(key)
        {
            _assembly = assembly;
        }

        public override string Description
        {
            get { return SPResources.GetString(_assembly, DescriptionValue); }
        }
    }
}
