namespace Ikev2VPN.Properties
{
    using System.Configuration;

    /// <summary>
    /// User-scoped settings kept between runs: the API session's cookie values, the signed-in
    /// user and whether the next start signs in on its own.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string sessionid
        {
            get { return (string)this["sessionid"]; }
            set { this["sessionid"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string csrftoken
        {
            get { return (string)this["csrftoken"]; }
            set { this["csrftoken"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string userid
        {
            get { return (string)this["userid"]; }
            set { this["userid"] = value; }
        }

        /// <summary>
        /// False until the first session was stored, so the first start asks the API for one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isFirst
        {
            get { return (bool)this["isFirst"]; }
            set { this["isFirst"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autoLogin
        {
            get { return (bool)this["autoLogin"]; }
            set { this["autoLogin"] = value; }
        }
    }
}
