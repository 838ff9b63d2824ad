/*
 * Body of AddV2rayLog: an integer result code and an acctuniqueid, the same name that the check
 * and disconnect requests send. Each value is exposed both as a public field and as a property
 * over it.
 */
namespace Ikev2VPN.Rest.response
{
    public class AddConnectionResponse
    {
        public int result; 
        
        public  string acctuniqueid;
        public int Result
        {
            get { return result; }
            set { result = value; }
        }

        public string Acctuniqueid
        {
            get { return acctuniqueid; }
            set { acctuniqueid = value; }
        }
    }
}
