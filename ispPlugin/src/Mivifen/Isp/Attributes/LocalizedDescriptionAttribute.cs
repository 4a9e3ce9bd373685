/*
 * Provides a DescriptionAttribute whose Description comes from a resource table shared by every
 * instance, looked up once when the attribute is constructed; the base class is given the raw id.
 */
using System.ComponentModel;
using System.Resources;

namespace Mivifen.Isp.Attributes
{
    public sealed class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private static ResourceManager _resourceManager;
        private string _localizedDescriptionString;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager(
                        "Mivifen.Isp.Resources",
                        typeof(global::Mivifen.Isp.Resources).Assembly);
                }
                return _resourceManager;
            }
        }

        public LocalizedDescriptionAttribute(string descriptionId)
            : base(descriptionId)
        {
            // GetString returns null for an id with no resource entry, so Description is then null
            // rather than the id.
            _localizedDescriptionString = ResourceManager.GetString(descriptionId);
        }

        public override string Description
        {
            get { return _localizedDescriptionString; }
        }
    }
}
