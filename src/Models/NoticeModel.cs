/*
 * Holds one notice: an integer id and its text in zh, en and ko, each a plain get/set property.
 * LoginResponse and CheckLoginResponse carry lists of these.
 */
using System;


namespace Ikev2VPN.Models
{
    public class NoticeModel
    {
        private int id;
        private String content_zh;
        private String content_en;
        private String content_ko;

        public int Id
        {
            get { return id; }
            set { id = value; }
        }      
        public String Content_zh
        {
            get { return content_zh; }
            set { content_zh = value; }
        }       
        public String Content_en
        {
            get { return content_en; }
            set { content_en = value; }
        } 
        public String Content_ko
        {
            get { return content_ko; }
            set { content_ko = value; }
        }
    }
}
