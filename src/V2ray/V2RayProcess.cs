namespace Ikev2VPN.V2ray
{
    /// <summary>
    /// The V2Ray engine process held in Global.v2Ray. The engine is run by SingBoxManager
    /// (Global.singBox); nothing calls this one beyond its construction.
    /// </summary>
    public class V2RayProcess
    {
    }
}
