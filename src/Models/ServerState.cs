namespace Ikev2VPN.Models
{
    /// <summary>
    /// Values of ServerModel.Is_active; the list's auto entry uses NORMAL.
    /// </summary>
    public class Server_IS_ACTIVE
    {
        public enum TYPE
        {
            DISABLE = 0,
            NORMAL = 1
        }
    }

    /// <summary>
    /// Values of ServerModel.Is_status; the list's auto entry uses ON.
    /// </summary>
    public class Server_IS_STATUS
    {
        public enum TYPE
        {
            OFF = 0,
            ON = 1
        }
    }
}
