/*
 * Property bag for one tool run's outcome: name, risk, exit code, milliseconds taken, JSON output,
 * and restore-point and reboot flags.
 */
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.AiChat
{
    public sealed class AiChatToolResult
    {
        public string Tool { get; set; }
        public int Risk { get; set; }
        public int ExitCode { get; set; }
        public int DurationMs { get; set; }
        public string OutputJson { get; set; }
        public bool RestorePointCreated { get; set; }
        public bool RestorePointUnsupported { get; set; }
        public bool RebootScheduled { get; set; }
    }
}
