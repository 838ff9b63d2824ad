/*
 * Body of GetUserInfo: account strings (email, productName, username, value, rec, registRec,
 * infoValue), an integer result code, an id string and an expiration flag. The flag defaults to
 * false and the strings to null when the body omits them.
 */
namespace Ikev2VPN.Rest.response
{
    public class GetUserInfoResponse
    {
        private string email;
        private string productName;
        private string username;
        private string value;
        private string rec;
        private string registRec;
        private string infoValue;
        private bool isExpiration;
        private int result;
        private string id;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
        public string Username
        {
            get { return username; }
            set { username = value; }
        }
        /// <summary>
        /// The backing field is also named value, so both accessors go through this.value. Without
        /// it, the setter would assign the implicit value parameter to itself and the field would
        /// never change.
        /// </summary>
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }
        public string Rec
        {
            get { return rec; }
            set { rec = value; }
        }
        public string RegistRec
        {
            get { return registRec; }
            set { registRec = value; }
        }
        public string InfoValue
        {
            get { return infoValue; }
            set { infoValue = value; }
        }
        public int Result
        {
            get { return result; }
            set { result = value; }
        }
        public string Id
        {
            get { return id; }
            set { id = value; }
        }
        public bool IsExpiration
        {
            get { return isExpiration; }
            set { isExpiration = value; }
        }
    }
}
