using System;
using System.ComponentModel;
using System.Resources;

namespace Mivifen.Isp.Attributes {

    /// <summary>
    /// Display name taken from the same Mivifen.Isp.Resources table the generated Resources class
    /// reads, keyed by the id passed in.
    /// </summary>
    public sealed class LocalizedDisplayNameAttribute : DisplayNameAttribute {
        private static ResourceManager _resourceManager;

        private string _localizedNameString;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("Mivifen.Isp.Resources", typeof(Resources).Assembly);
                }
                return _resourceManager;
            }
        }

        public LocalizedDisplayNameAttribute(string nameId)
            : base(nameId) {
            
            // Looked up once, with the current UI culture; a missing key leaves DisplayName null.
            _localizedNameString = ResourceManager.GetString(nameId);
        }

        public override String DisplayName {
            get {
                return _localizedNameString;
            }
        }
    }
}
