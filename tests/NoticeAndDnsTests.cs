using System;
using System.Collections.Generic;
using System.Reflection;
using Ikev2VPN.Common;
using Ikev2VPN.Models;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// The notice and DNS policy rules applied after a login (IntroView and LoginView share them).
    /// </summary>
    public class NoticeAndDnsTests
    {
        static NoticeAndDnsTests()
        {
            WpfTypes.Register();
        }

        private static List<NoticeModel> Notice(int id) => new List<NoticeModel> { new NoticeModel { Id = id, Content_en = "n" + id } };

        /// <summary>
        /// IntroView is a WPF page, which this project can't name; its notice rule is reached by
        /// reflection.
        /// </summary>
        private static void ApplyNotices(List<NoticeModel> user, List<NoticeModel> common)
        {
            Type.GetType("Ikev2VPN.Views.IntroView, Ikev2VPN").GetMethod("ApplyNotices", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { user, common });
        }

        [Fact]
        public void The_newer_of_the_user_and_common_notice_is_shown()
        {
            // No NOTICE_ID can be stored here, so every positive id counts as new.
            Global.noticeModel = null; Global.isNewNotice = false;
            ApplyNotices(Notice(3), Notice(5));
            Assert.Equal(5, Global.noticeModel.Id);
            Assert.True(Global.isNewNotice);

            Global.noticeModel = null; Global.isNewNotice = false;
            ApplyNotices(Notice(7), Notice(5));
            Assert.Equal(7, Global.noticeModel.Id);

            Global.noticeModel = null; Global.isNewNotice = false;
            ApplyNotices(null, new List<NoticeModel>());
            Assert.Null(Global.noticeModel);
            Assert.False(Global.isNewNotice);
        }

        [Fact]
        public void Server_policy_off_keeps_dns_protection_off()
        {
            try
            {
                DnsProtectionManager.ApplyServerPolicy(" OFF ");
                Assert.Equal("off", Global.dnsProtectPolicy);
                Global.IsConnected = true;
                Assert.Equal(DnsProtectionManager.Status.Off, DnsProtectionManager.CurrentStatus());
                DnsProtectionManager.ApplyServerPolicy("");
                Assert.Equal("user", Global.dnsProtectPolicy);
            }
            finally { Global.IsConnected = false; Global.dnsProtectPolicy = "user"; }
        }
    }
}
