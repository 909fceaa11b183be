/*
 * Holds optional per-setting display hints as public fields. Nullable values let a setting leave a
 * hint unset, and both strings start as null despite the non-null annotation.
 */
using System;

namespace ValleRex.XpandedPortal.Configuration
{
    /// <summary>
    /// Represents ConfigurationManager [Attribute] meta tags.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category = null!;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description = null!;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }
}
