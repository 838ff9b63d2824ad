namespace Ikev2VPN.V2ray
{
    /// <summary>
    /// Runs the V2Ray engine that ships beside the program.
    /// </summary>
    public class SingBoxManager
    {
    }
}
