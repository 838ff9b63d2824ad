/*
 * Contract the chat window uses to reach its host application: localized and branded text,
 * identity values for API calls, tunnel state, and host actions such as basic repair, live
 * support, tool execution, reboot cleanup and dialogs. Tool calls pass the same mode, tool name
 * and risk to PrepareBeforeDisruptiveToolAsync and to ExecuteToolAsync, which also takes a session
 * code, a session token and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.AiChat
{
    public interface IAiChatHost
    {
        // 언어
        string LangCode { get; }
        string L(string zh, string ko, string en);

        // 브랜드
        string BrandWindowPrefix { get; }
        string AccentColorHex { get; }

        // 통신 정체성
        string UserAgent { get; }
        /// <summary>
        /// Returns an array, so more than one API origin can be supplied.
        /// </summary>
        string[] ApiBaseOrigins { get; }
        string AccountId { get; }
        string SettingsKeyPath { get; }
        string DeviceId { get; }
        string ApiAppVersion { get; }

        // 최초 진단 코드
        string InitialDiagCode { get; }

        // 모드별 텍스트
        string ModeTitle(int mode);
        string ModeSubtitle(int mode);
        string PasswordLabel { get; }

        string CrossBorderConsentLabel { get; }
        string NoAiFallbackNotice { get; }

        string BasicRepairButtonText { get; }
        string LiveSupportButtonText { get; }

        // 지금 터널이 연결돼 있는지
        bool IsTunnelActive { get; }

        void EnsureWindowOnScreen(Window window);

        void LogInfo(string message);

        Task RunBasicRepairAsync(Window ownerWindow);

        void OpenLiveSupport(Window ownerWindow);

        Task PrepareBeforeDisruptiveToolAsync(int mode, string toolName, int risk);

        Task<AiChatToolResult> ExecuteToolAsync(int mode, string toolName, int risk, JObject args, string sessionCode, string sessionToken, CancellationToken ct);

        void CancelScheduledReboot();

        void ClearPendingRebootSession();

        Task<bool> ConfirmDialogAsync(Window ownerWindow, string message);

        void ShowNoticeDialog(Window ownerWindow, string message);
    }
}
