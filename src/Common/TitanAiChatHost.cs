/*
 * Implements the host interface the AI chat component calls into, supplying branding, localized
 * labels, server origins, identity values and host-side actions. Every localized text goes through
 * AiGlobals.L with Chinese, Korean and English variants. Mode 2 selects the connection-repair
 * texts and, while a tunnel is live, disconnects it before certain network-altering tools run.
 * Tool execution goes to AiRepairTools, and its result is copied field by field into
 * AiChatToolResult. Dialogs, support and logging are forwarded to AiGlobals or ConnectionMonitor,
 * and several of these calls swallow exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ikev2VPN.AiChat;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// 타이탄VPN 전용 IAiChatHost 구현.
    /// </summary>
    internal sealed class TitanAiChatHost : IAiChatHost
    {
        /// <summary>
        /// Mode value that selects the connection-issue title and subtitle and enables the pre-tool
        /// disconnect; any other mode number gets the PC assistant texts.
        /// </summary>
        private const int ConnectionIssueMode = 2;

        /// <summary>
        /// Used when the AI_URL setting is empty; the getter hands out this same array instance
        /// each time.
        /// </summary>
        private static readonly string[] Origins = new[]
        {
            "https://aws14.service-a.example",
            "https://aws14.service-b.example",
            "https://node.service-c.example",
            "https://node.service-b.example",
            "https://service-a.example",
            "https://node.service-d.example",
            "https://node.service-e.example"
        };

        /// <summary>
        /// Kept from construction and exposed unchanged as InitialDiagCode.
        /// </summary>
        private readonly string _diagCode;

        public TitanAiChatHost(string diagCode = null)
        {
            // Null becomes empty and surrounding whitespace is removed, so InitialDiagCode is
            // never null.
            _diagCode = (diagCode ?? "").Trim();
        }

        public string LangCode { get { return AiGlobals.LangCode(); } }
        public string L(string zh, string ko, string en) { return AiGlobals.L(zh, ko, en); }

        public string BrandWindowPrefix => Global.APP_NAME + " v" + AiGlobals.AppVersionDisplay;
        public string AccentColorHex => "#4F46E5";
        /// <summary>
        /// Version and build are joined with a dot here, but with "+" in ApiAppVersion below.
        /// </summary>
        public string UserAgent => "IxsaTix-Win/" + Global.APP_VERSION + "." + Global.BUILD_NUMBER;
        /// <summary>
        /// The per-user AI_URL setting, when set, is the only origin (a stand-in of the AI server,
        /// say); otherwise the built-in list.
        /// </summary>
        public string[] ApiBaseOrigins
        {
            // The setting is read again on every access, so a changed AI_URL applies the next time
            // origins are requested.
            get
            {
                string aiUrl = (string)RegistryTools.GetSetting(Global.APP_NAME, "AI_URL", "");
                // With a non-empty AI_URL, the built-in list is ignored entirely and only that one
                // origin is returned.
                return string.IsNullOrEmpty(aiUrl) ? Origins : new[] { aiUrl };
            }
        }
        public string AccountId => AiGlobals.UserName;      // 로그인 계정
        public string DeviceId => Global.deviceId ?? "";    // 기기 ID
        public string SettingsKeyPath => @"Software\IxsaTix\AiChat";   // AI Chat 전용 설정 키
        public string ApiAppVersion => Global.APP_VERSION + "+" + Global.BUILD_NUMBER;
        public string InitialDiagCode => _diagCode;

        public string ModeTitle(int mode)
        {
            if (mode == ConnectionIssueMode)
                return AiGlobals.L("② AI 诊断与修复（连接问题）", "② AI 진단·수리 (연결 문제)", "② AI Diagnosis & Repair (Connection)");
            return AiGlobals.L("③ AI 电脑助手", "③ AI PC 도우미", "③ AI PC Assistant");
        }

        public string ModeSubtitle(int mode)
        {
            if (mode == ConnectionIssueMode)
                return AiGlobals.L("同意条款并验证账号密码后，AI 将在对话窗中逐步排查并修复 VPN 连接故障。", "약관 동의 및 비밀번호 확인 후 AI 상담창에서 연결 원인을 찾아 단계별로 해결합니다.", "After consent and password verification, diagnose and resolve VPN connection issues in the AI chat.");
            return AiGlobals.L("同意条款并验证账号密码后，协助排查网页、音频、打印机、办公软件或弹窗问题（保持 VPN 连接也可使用）。", "약관 동의 및 비밀번호 확인 후 사이트·오디오·프린터·프로그램·광고 문제를 해결합니다 (연결 중에도 사용 가능).", "After consent and password verification, fix website, audio, printer, Office, or popup issues while connected.");
        }

        public string PasswordLabel => AiGlobals.L("验证账号密码", "타이탄 비밀번호 확인", "Titan Password");
        public string CrossBorderConsentLabel => AiGlobals.L(
            "[AI 必选] 同意由本公司运营的「IxsaTix AI」服务器处理脱敏后的诊断信息（不会发送给外部 AI）。",
            "[AI 이용 필수] 가림 처리된 진단 정보를 회사가 운영하는 「타이탄VPN AI」 서버에서 처리하는 데 동의합니다(외부 AI 로 보내지 않음).",
            "[Required for AI] I agree that masked diagnostic data is processed on \"IxsaTix AI\", the AI server operated by our company (never sent to external AI).");
        public string NoAiFallbackNotice => AiGlobals.L("若不同意 AI 诊断传输，将无法启用 AI 菜单；您仍可使用「基础修复」或联系在线客服。", "AI 진단 전송에 동의하지 않으면 AI 메뉴만 제한되며, 「기본 수리」와 채널톡 상담은 그대로 이용하실 수 있습니다.", "Without AI transfer consent, AI menus are disabled, while Basic Repair and Live Support remain available.");
        public string BasicRepairButtonText => AiGlobals.L("① 基础修复", "① 기본 수리", "① Basic Repair");
        public string LiveSupportButtonText => AiGlobals.L("在线客服", "채널톡 상담", "Live Support");
        public bool IsTunnelActive => AiGlobals.HasLiveTunnel();

        public void EnsureWindowOnScreen(Window w)
        {
            // NaN Left or Top means the window has no explicit position yet, so it is left where
            // WPF places it.
            if (w == null) return;
            try
            {
                double left = w.Left, top = w.Top;
                if (double.IsNaN(left) || double.IsNaN(top)) return;
                double vl = SystemParameters.VirtualScreenLeft;
                double vt = SystemParameters.VirtualScreenTop;
                double vw = SystemParameters.VirtualScreenWidth;
                double vh = SystemParameters.VirtualScreenHeight;
                if (vw <= 0 || vh <= 0) return;
                // Falls back to the rendered size when no explicit size is set, and to 500 when
                // neither is known, so the clamp below still has a width and height.
                double ww = double.IsNaN(w.Width) ? w.ActualWidth : w.Width;
                double wh = double.IsNaN(w.Height) ? w.ActualHeight : w.Height;
                if (ww <= 0) ww = 500;
                if (wh <= 0) wh = 500;
                // The window counts as off-screen if its top is above the virtual screen or within
                // 80 of the bottom edge, or if less than 80 of its width is visible on the left or
                // right; e.g. screen 0,0,1920x1080 with Left 1900 exceeds 1840 and triggers the
                // clamp.
                if (top < vt - 1 || top > vt + vh - 80 || left + ww < vl + 80 || left > vl + vw - 80)
                {
                    // Continuing the example with width 600: Left becomes min(max(1900,0),
                    // max(0,1320)) = 1320; the outer Max pins a window wider than the screen to
                    // the left edge.
                    w.Left = Math.Min(Math.Max(left, vl), Math.Max(vl, vl + vw - ww));
                    w.Top = Math.Min(Math.Max(top, vt), Math.Max(vt, vt + vh - wh));
                }
            }
            catch { }
        }

        public void LogInfo(string message)
        {
            // Logging failures are ignored so that a diagnostic message cannot break the chat
            // flow.
            try { ConnectionMonitor.Log(message ?? ""); } catch { }
        }

        public Task RunBasicRepairAsync(Window ownerWindow)
        {
            try
            {
                // Only a MainWindow owner can start basic repair; any other window or null does
                // nothing, and the returned task completes as soon as StartBasicRepair returns.
                var mw = ownerWindow as MainWindow;
                mw?.StartBasicRepair();
            }
            catch { }
            return Task.CompletedTask;
        }

        public void OpenLiveSupport(Window ownerWindow)
        {
            // The owner window is not used; support opens the same way from any window.
            AiGlobals.OpenSupport();
        }

        public async Task PrepareBeforeDisruptiveToolAsync(int mode, string toolName, int risk)
        {
            // The risk value plays no part; outside mode 2 or without a live tunnel, the method
            // returns at once.
            if (mode != ConnectionIssueMode || !AiGlobals.HasLiveTunnel()) return;
            // 네트워크 스택/드라이버 작업은 라이브 터널을 끊고 수행해 복구 충돌을 방지.
            if (string.Equals(toolName, "restart_net_service", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "reset_network_stack", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "reinstall_net_driver", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "clear_titan_leftovers", StringComparison.OrdinalIgnoreCase)
                || string.Equals(toolName, "reset_vpn_entry", StringComparison.OrdinalIgnoreCase))
            {
                // A failed disconnect is ignored, and the fixed 500 ms wait still follows before
                // the tool runs.
                try { await AiGlobals.DisconnectViaUiAsync(); } catch { }
                await Task.Delay(500);
            }
        }

        public async Task<AiChatToolResult> ExecuteToolAsync(int mode, string toolName, int risk, JObject args, string sessionCode, string sessionToken, CancellationToken ct)
        {
            // Exceptions and cancellation from AiRepairTools propagate to the caller unchanged.
            var r = await AiRepairTools.ExecuteAsync(mode, toolName, risk, args, sessionCode, sessionToken, ct);
            return new AiChatToolResult
            {
                Tool = r.Tool,
                Risk = r.Risk,
                ExitCode = r.ExitCode,
                DurationMs = r.DurationMs,
                OutputJson = r.OutputJson,
                RestorePointCreated = r.RestorePointCreated,
                RestorePointUnsupported = r.RestorePointUnsupported,
                RebootScheduled = r.RebootScheduled
            };
        }

        public void CancelScheduledReboot() { AiRepairTools.CancelScheduledReboot(); }
        public void ClearPendingRebootSession()
        {
            try
            {
                // Both stored pending-repair values are cleared by writing empty strings, and
                // storage errors are ignored.
                RegistryTools.SaveSetting(Global.APP_NAME, "PendingAiRepairCode", "");
                RegistryTools.SaveSetting(Global.APP_NAME, "PendingAiRepairToken", "");
            }
            catch { }
        }

        /// <summary>
        /// The confirmation runs synchronously on the calling thread, so the task is already
        /// complete when it is returned.
        /// </summary>
        public Task<bool> ConfirmDialogAsync(Window ownerWindow, string message)
            => Task.FromResult(AiGlobals.AskConfirm(ownerWindow, message));
        public void ShowNoticeDialog(Window ownerWindow, string message)
            => AiGlobals.ShowNotice(ownerWindow, message);
    }
}
