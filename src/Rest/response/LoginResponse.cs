/*
 * Body of Login: a result code, the dns_protect setting as a string, and user and common notice
 * lists of NoticeModel, the same as CheckLoginResponse minus its ID. Missing lists stay null
 * rather than empty.
 */
using Ikev2VPN.Models;
using System.Collections.Generic;

namespace Ikev2VPN.Rest.response
{
    public class LoginResponse
    {
        private int result;
        private List<NoticeModel> user_notice;
        private List<NoticeModel> common_notice;
        private string dns_protect;

        public int Result
        {
            get { return result; }
            set { result = value; }
        }
        public string Dns_protect
        {
            get { return dns_protect; }
            set { dns_protect = value; }
        }
        public List<NoticeModel> User_notice
        {
            get { return user_notice; }
            set { user_notice = value; }
        }
        public List<NoticeModel> Common_notice
        {
            get { return common_notice; }
            set { common_notice = value; }
        }
    }
}
