using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ikev2VPN.AiChat;
using Ikev2VPN.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// AI 상담창: one chat with the AI repair server, in mode 2 (connection problems) or 3 (PC
    /// assistant). The terms, the consent and the password check come first; then the user's
    /// messages go out, the replies are polled, and the tools the server asks for run on this PC,
    /// with the user's confirmation where their risk asks for one, and their results go back.
    /// Replies and requests are JSON objects: a poll answers "events" (each with "seq", "kind" of
    /// message, tool or end, "text", "tool", "risk", "args", "step_id") and a "status".
    /// </summary>
    public class AiRepairWindow : Window
    {
        /// <summary>
        /// The pause runs after each poll and its tools finish, so a slow reply or a long tool
        /// stretches the interval and two reads never overlap.
        /// </summary>
        private const int POLL_MS = 1500;
        /// <summary>
        /// The one chat window. Open and ResumePending check it so no second window opens, and
        /// OnClosedWindow clears it.
        /// </summary>
        private static AiRepairWindow _open;

        private readonly IAiChatHost _host;
        private readonly AiChatHttpClient _client;
        /// <summary>
        /// Cancelled when the window closes. The poll delay and the calls that take its token end
        /// with it.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();
        private int _mode;

        /// <summary>
        /// A null _sessionCode means no session. Say, Stop and SetSessionButtons all test it.
        /// </summary>
        private string _sessionCode, _sessionToken, _termsVersion = "";
        /// <summary>
        /// The last message's send error, kept on the status line until the next message.
        /// </summary>
        private string _sayError;
        /// <summary>
        /// The server's current step. It is taken from the start, say and step replies and sent
        /// with every poll.
        /// </summary>
        private long _stepId;
        /// <summary>
        /// Events at or below _lastSeq are skipped, so an event repeated in a later poll is neither
        /// shown nor run twice. Each BeginSession raises _generation, and an older PollLoop stops
        /// when it sees the new number.
        /// </summary>
        private int _lastSeq, _generation;
        /// <summary>
        /// _rebootScheduled keeps the saved session for the resume after the restart, and it keeps
        /// the cancel button shown.
        /// </summary>
        private bool _ended, _rebootScheduled;

        private readonly TextBlock _title, _subtitle, _status;
        private readonly StackPanel _terms, _messages;
        private readonly ScrollViewer _scroll;
        private readonly FrameworkElement _consentPane, _chatPane;
        private readonly CheckBox _consent;
        private readonly PasswordBox _password;
        private readonly TextBox _input;
        private readonly Button _btnStart, _btnSend, _btnCancelReboot, _btnWithdraw, _btnEnd;

        /// <summary>
        /// Opens the chat in the given mode; a chat already open is brought to the front instead.
        /// diagCode is the code of a basic repair report the chat starts from, if any.
        /// </summary>
        public static void Open(MainWindow owner, int mode, string diagCode)
        {
            // The open window keeps its own mode and diag code; the ones passed here are dropped.
            if (_open != null) { _open.Activate(); return; }
            var w = new AiRepairWindow(owner, mode, new TitanAiChatHost(diagCode));
            w.Show();
            w.LoadTerms();
        }

        /// <summary>
        /// After a reboot that a chat tool scheduled: opens the chat again on the saved session.
        /// </summary>
        internal static void ResumePending(MainWindow owner)
        {
            string code = (string)RegistryTools.GetSetting(Global.APP_NAME, "PendingAiRepairCode", "");
            string token = (string)RegistryTools.GetSetting(Global.APP_NAME, "PendingAiRepairToken", "");
            // Both values must be present. If either is missing, or a chat is already open,
            // nothing opens.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(token) || _open != null) return;
            // Opens in mode 2 with no diag code. Resume switches to the mode the server reports,
            // if it reports one.
            var w = new AiRepairWindow(owner, 2, new TitanAiChatHost());
            w.Show();
            w.Resume(code, token);
        }

        private AiRepairWindow(MainWindow owner, int mode, IAiChatHost host)
        {
            _open = this;
            _host = host;
            _client = new AiChatHttpClient(host);
            _mode = mode;
            Owner = owner;
            Width = 520; Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A colour string that ColorConverter cannot read throws here, and the window is never
            // built.
            Brush accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(host.AccentColorHex));

            var root = new DockPanel();
            var header = new StackPanel { Background = accent };
            _title = new TextBlock { Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(14, 10, 14, 2) };
            _subtitle = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 0, 14, 10) };
            header.Children.Add(_title);
            header.Children.Add(_subtitle);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var bar = new WrapPanel { Margin = new Thickness(10, 4, 10, 10) };
            // Basic repair is given the main window as its owner, not this chat.
            bar.Children.Add(MakeButton(host.BasicRepairButtonText, async (s, e) => await _host.RunBasicRepairAsync(Owner)));
            bar.Children.Add(MakeButton(host.LiveSupportButtonText, (s, e) => _host.OpenLiveSupport(this)));
            _btnCancelReboot = MakeButton(host.L("取消重启", "재시작 취소", "Cancel restart"), (s, e) => CancelReboot());
            _btnWithdraw = MakeButton(host.L("撤回同意", "동의 철회", "Withdraw consent"), (s, e) => WithdrawConsent());
            _btnEnd = MakeButton(host.L("结束对话", "상담 종료", "End chat"), (s, e) => EndByUser());
            bar.Children.Add(_btnCancelReboot);
            bar.Children.Add(_btnWithdraw);
            bar.Children.Add(_btnEnd);
            _status = new TextBlock { Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 2, 12, 0) };
            var bottom = new StackPanel();
            bottom.Children.Add(_status);
            bottom.Children.Add(bar);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            // Both panes share one cell. BeginSession and WithdrawConsent keep only one of them
            // visible.
            var center = new Grid();
            // The consent pane: terms, consent, password, start.
            var consent = new DockPanel { Margin = new Thickness(12) };
            var start = new StackPanel();
            _consent = new CheckBox { Content = new TextBlock { Text = host.CrossBorderConsentLabel, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 8, 0, 8) };
            _password = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
            _btnStart = MakeButton(host.L("开始 AI 诊断", "AI 진단 시작", "Start AI diagnosis"), (s, e) => StartSession());
            start.Children.Add(_consent);
            start.Children.Add(new TextBlock { Text = host.PasswordLabel });
            start.Children.Add(_password);
            start.Children.Add(_btnStart);
            DockPanel.SetDock(start, Dock.Bottom);
            consent.Children.Add(start);
            _terms = new StackPanel();
            // The last child of a DockPanel fills the space that is left, so the terms take
            // everything above the docked start panel.
            consent.Children.Add(new ScrollViewer { Content = _terms, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _consentPane = consent;

            // The chat pane: messages, input, send.
            var chat = new DockPanel { Margin = new Thickness(12), Visibility = Visibility.Collapsed };
            var input = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            _btnSend = MakeButton(host.L("发送", "보내기", "Send"), (s, e) => Say());
            DockPanel.SetDock(_btnSend, Dock.Right);
            // Enter inserts no line break; the KeyDown handler below sends the message instead.
            _input = new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MinHeight = 28 };
            _input.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) Say(); };
            input.Children.Add(_btnSend);
            input.Children.Add(_input);
            DockPanel.SetDock(input, Dock.Bottom);
            chat.Children.Add(input);
            _messages = new StackPanel();
            _scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            chat.Children.Add(_scroll);
            _chatPane = chat;

            center.Children.Add(_consentPane);
            center.Children.Add(_chatPane);
            root.Children.Add(center);
            Content = root;

            ShowMode();
            // No session exists yet, so the withdraw, end and send controls start hidden or
            // disabled.
            SetSessionButtons();
            Loaded += (s, e) => _host.EnsureWindowOnScreen(this);
            Closed += (s, e) => OnClosedWindow();
        }

        private static Button MakeButton(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 6, 8, 0) };
            b.Click += click;
            return b;
        }

        private void ShowMode()
        {
            Title = _host.BrandWindowPrefix + " - " + _host.ModeTitle(_mode);
            _title.Text = _host.ModeTitle(_mode);
            _subtitle.Text = _host.ModeSubtitle(_mode);
        }

        private void SetSessionButtons()
        {
            // The session buttons follow "live". Cancel-restart follows only _rebootScheduled, so
            // it stays shown after the session has ended.
            bool live = _sessionCode != null && !_ended;
            _btnWithdraw.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            _btnEnd.Visibility = live ? Visibility.Visible : Visibility.Collapsed;
            _btnCancelReboot.Visibility = _rebootScheduled ? Visibility.Visible : Visibility.Collapsed;
            _btnSend.IsEnabled = live;
        }

        private static int Http(JObject r)
        {
            // A missing reply or a missing http_status gives 0, which no check here takes as
            // success. For example, {"http_status":410} gives 410.
            return r == null ? 0 : (int?)r["http_status"] ?? 0;
        }

        /// <summary>
        /// One call to the AI server; null, with the reason in the status line, when no origin
        /// answered or the window is closing.
        /// </summary>
        private async Task<JObject> Call(Func<Task<JObject>> call)
        {
            // A cancellation means the window is closing, so null comes back without a status
            // text.
            try { return await call(); }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                _host.LogInfo("ai-chat call failed: " + ex.GetType().Name);
                _status.Text = _host.L("无法连接 AI 服务器，请稍后再试。", "AI 서버에 연결하지 못했습니다. 잠시 후 다시 시도해 주세요.", "The AI server could not be reached. Please try again later.");
                return null;
            }
        }

        /// <summary>
        /// The server's error text for a reply that was not 200, else a plain one.
        /// </summary>
        private string ErrorText(JObject r)
        {
            string message = r == null ? null : (string)r["message"];
            // For example, a 500 reply with no "message" shows "The request failed (500)", and a
            // null reply shows "(0)".
            return string.IsNullOrEmpty(message) ? _host.L("请求失败", "요청이 실패했습니다", "The request failed") + " (" + Http(r) + ")" : message;
        }

        // ---------------- settings under the host's key ----------------

        private string ReadSetting(string name)
        {
            // A missing key, a value that is not a string, or any registry error all give null.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(_host.SettingsKeyPath, false)) return k == null ? null : k.GetValue(name) as string; }
            catch { return null; }
        }

        private void WriteSetting(string name, string value)
        {
            try
            {
                // Registry errors are swallowed, so a failed write only means the consent box is
                // not ticked in advance next time.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(_host.SettingsKeyPath))
                {
                    // With false, DeleteValue does not throw when the value is already absent.
                    if (value == null) k.DeleteValue(name, false);
                    else k.SetValue(name, value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        // ---------------- terms, consent, start ----------------

        private async void LoadTerms()
        {
            _status.Text = _host.L("正在加载条款…", "약관을 불러오는 중…", "Loading the terms…");
            JObject r = await Call(() => _client.GetTermsAsync(_host.AccountId, _life.Token));
            // Call has already set the reason. The terms stay empty and _termsVersion stays as it
            // was.
            if (r == null) return;
            _status.Text = "";
            _termsVersion = (string)r["terms_version"] ?? "";
            _terms.Children.Clear();
            // A reply without "terms" shows the error text where the terms would be.
            _terms.Children.Add(AiChatMarkdown.Render((string)r["terms"] ?? ErrorText(r), Brushes.Black));
            // Consent given before to these same terms is offered again.
            _consent.IsChecked = ReadSetting("ConsentTermsVersion") == _termsVersion && _termsVersion.Length > 0;
        }

        private async void StartSession()
        {
            // Without the consent the AI part stays closed; basic repair and live support remain.
            if (_consent.IsChecked != true)
            {
                _host.ShowNoticeDialog(this, _host.NoAiFallbackNotice);
                return;
            }
            if (string.IsNullOrEmpty(_password.Password))
            {
                _host.ShowNoticeDialog(this, _host.L("请输入账号密码。", "비밀번호를 입력해 주세요.", "Please enter your password."));
                return;
            }
            // Start stays disabled while the request is out, so a double click cannot open two
            // sessions. It is enabled again whatever the outcome.
            _btnStart.IsEnabled = false;
            _status.Text = _host.L("正在连接…", "연결 중…", "Connecting…");
            var body = new JObject
            {
                ["mode"] = _mode,
                ["vuser"] = _host.AccountId,
                ["password"] = _password.Password,
                ["device_id"] = _host.DeviceId,
                ["app_version"] = _host.ApiAppVersion,
                ["lang"] = _host.LangCode,
                ["diag_code"] = _host.InitialDiagCode,
                ["terms_version"] = _termsVersion,
                ["consent"] = true,
                ["tunnel_active"] = _host.IsTunnelActive
            };
            JObject r = await Call(() => _client.StartSessionAsync(body, _life.Token));
            // The password is cleared after every attempt, successful or not, so a retry needs it
            // typed again.
            _password.Clear();
            _btnStart.IsEnabled = true;
            if (r == null) return;
            // A 200 reply without a session_code still counts as a failure.
            if (Http(r) != 200 || string.IsNullOrEmpty((string)r["session_code"]))
            {
                _status.Text = ErrorText(r);
                return;
            }
            // The consent is stored for this terms version only after the server has accepted the
            // session.
            WriteSetting("ConsentTermsVersion", _termsVersion);
            BeginSession(r, null, null);
        }

        /// <summary>
        /// Shows the chat on a session from start or resume and begins reading its replies.
        /// </summary>
        private void BeginSession(JObject r, string code, string token)
        {
            // On a resume the reply may leave out the code and the token; the ones passed in are
            // kept then.
            _sessionCode = (string)r["session_code"] ?? code;
            _sessionToken = (string)r["session_token"] ?? token;
            _stepId = (long?)r["step_id"] ?? 0;
            _lastSeq = 0;
            _ended = false;
            _host.LogInfo("ai-chat session mode " + _mode);
            _consentPane.Visibility = Visibility.Collapsed;
            _chatPane.Visibility = Visibility.Visible;
            _status.Text = "";
            if (!string.IsNullOrEmpty((string)r["message"])) AddMessage((string)r["message"], false);
            SetSessionButtons();
            // Raising the generation makes any earlier loop stop at its next check.
            PollLoop(++_generation);
        }

        private async void Resume(string code, string token)
        {
            _status.Text = _host.L("正在恢复上次的 AI 对话…", "이전 AI 상담을 이어 가는 중…", "Resuming the earlier AI chat…");
            JObject r = await Call(() => _client.ResumeSessionAsync(code, token));
            // Unreachable: the window closes and the saved session stays for the next start.
            if (r == null) { Close(); return; }
            if (Http(r) != 200)
            {
                // The session is gone on the server, so it is not tried again at the next start.
                _host.ClearPendingRebootSession();
                Close();
                return;
            }
            // The server's mode replaces the mode 2 that ResumePending opened with.
            if (r["mode"] != null) { _mode = (int)r["mode"]; ShowMode(); }
            BeginSession(r, code, token);
        }

        // ---------------- messages, replies, tools ----------------

        private void AddMessage(string text, bool mine)
        {
            var bubble = new Border
            {
                Background = mine ? new SolidColorBrush(Color.FromRgb(224, 231, 255)) : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = mine ? new Thickness(60, 4, 0, 4) : new Thickness(0, 4, 60, 4),
                Child = mine ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } : AiChatMarkdown.Render(text, Brushes.Black)
            };
            _messages.Children.Add(bubble);
            _scroll.ScrollToEnd();
        }

        private void AddNote(string text)
        {
            _messages.Children.Add(new TextBlock { Text = text, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
            _scroll.ScrollToEnd();
        }

        private async void Say()
        {
            string text = (_input.Text ?? "").Trim();
            // Blank input, no session, or an ended session sends nothing, and the input box is
            // left as it is.
            if (text.Length == 0 || _sessionCode == null || _ended) return;
            _input.Clear();
            AddMessage(text, true);
            // The error is cleared before sending, so the status line goes back to the poll status
            // unless this send fails too.
            _sayError = null;
            var body = new JObject { ["session_code"] = _sessionCode, ["session_token"] = _sessionToken, ["text"] = text, ["lang"] = _host.LangCode };
            JObject r = await Call(() => _client.SendSayAsync(body, _life.Token));
            if (r == null || Http(r) != 200)
            {
                if (r != null) _status.Text = ErrorText(r);
                // After a null reply, Call has already written the status. Either way the text is
                // kept so the poll loop does not overwrite it.
                _sayError = _status.Text;
                return;
            }
            if (r["step_id"] != null) _stepId = (long)r["step_id"];
        }

        /// <summary>
        /// Reads the replies after the last event seen, for as long as the session lasts; a tool
        /// asked for runs before the next read.
        /// </summary>
        private async void PollLoop(int generation)
        {
            // The loop ends when a newer loop has started, when the session ends, or when the
            // window closes.
            while (generation == _generation && !_ended && !_life.IsCancellationRequested)
            {
                JObject r = await Call(() => _client.PollAsync(_sessionCode, _sessionToken, _stepId, _lastSeq, _life.Token));
                if (r != null)
                {
                    int http = Http(r);
                    // These codes end the session. Any other error, 500 for example, is ignored
                    // and polling goes on.
                    if (http == 401 || http == 404 || http == 410) { EndedByServer(ErrorText(r)); return; }
                    // A send error outranks the thinking status until the next message is sent.
                    _status.Text = _sayError ?? ((string)r["status"] == "thinking" ? _host.L("AI 正在分析…", "AI 가 분석 중입니다…", "The AI is working…") : "");
                    // A reply without "events" is treated as empty, and entries that are not
                    // objects are skipped.
                    foreach (JObject ev in (r["events"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        // An event without a seq counts as 0 and is always skipped. Because
                        // _lastSeq moves forward per event, a lower seq later in the same batch is
                        // dropped.
                        int seq = (int?)ev["seq"] ?? 0;
                        if (seq <= _lastSeq) continue;
                        _lastSeq = seq;
                        string kind = (string)ev["kind"];
                        if (kind == "message") AddMessage((string)ev["text"] ?? "", false);
                        else if (kind == "tool") await RunTool(ev);
                        else if (kind == "end") { EndedByServer((string)ev["text"]); return; }
                    }
                }
                try { await Task.Delay(POLL_MS, _life.Token); } catch (OperationCanceledException) { return; }
            }
        }

        private async Task RunTool(JObject ev)
        {
            string tool = (string)ev["tool"] ?? "";
            // A missing risk counts as 1, so the user is asked.
            int risk = (int?)ev["risk"] ?? 1;
            // A tool event without its own step answers the current step.
            long step = (long?)ev["step_id"] ?? _stepId;
            JObject args = ev["args"] as JObject ?? new JObject();
            string why = (string)ev["text"] ?? "";

            // Diagnosis runs as asked; anything that changes this PC waits for the user's yes.
            bool approved = risk == 0 || await _host.ConfirmDialogAsync(this,
                _host.L("AI 需要在这台电脑上执行：", "AI 가 이 PC 에서 다음 작업을 하려고 합니다: ", "The AI wants to run on this PC: ") + tool
                + (why.Length > 0 ? Environment.NewLine + why : "")
                + (risk >= 2 ? Environment.NewLine + _host.L("（高风险，可能需要重启）", "(고위험 작업이며 재시작이 필요할 수 있습니다)", "(high risk; a restart may be needed)") : ""));
            AiChatToolResult result;
            if (approved)
            {
                AddNote(_host.L("正在执行：", "실행 중: ", "Running: ") + tool);
                // Preparation runs only after approval, right before the tool.
                await _host.PrepareBeforeDisruptiveToolAsync(_mode, tool, risk);
                try { result = await _host.ExecuteToolAsync(_mode, tool, risk, args, _sessionCode, _sessionToken, _life.Token); }
                catch (OperationCanceledException) { return; }
            }
            else
            {
                AddNote(_host.L("已拒绝：", "거절함: ", "Declined: ") + tool);
                // A refusal still answers the step, with a fixed exit code and an error output.
                result = new AiChatToolResult { Tool = tool, Risk = risk, ExitCode = 1223, OutputJson = "{\"error\":\"declined_by_user\"}" };
            }
            if (result.RebootScheduled)
            {
                _rebootScheduled = true;
                // Shows the cancel-restart button.
                SetSessionButtons();
            }
            var body = new JObject
            {
                ["session_code"] = _sessionCode,
                ["session_token"] = _sessionToken,
                ["step_id"] = step,
                ["tool"] = result.Tool,
                ["risk"] = result.Risk,
                ["exit_code"] = result.ExitCode,
                ["duration_ms"] = result.DurationMs,
                ["output"] = result.OutputJson ?? "",
                ["restore_point_created"] = result.RestorePointCreated,
                ["restore_point_unsupported"] = result.RestorePointUnsupported,
                ["reboot_scheduled"] = result.RebootScheduled
            };
            JObject r = await Call(() => _client.SendStepAsync(body, _life.Token));
            // A failed send is not retried, and the step stays as it was.
            if (r != null && r["step_id"] != null) _stepId = (long)r["step_id"];
            // The result is sent first: the notice waits for the user, who may be away when the PC
            // restarts.
            if (result.RebootScheduled)
                _host.ShowNoticeDialog(this, _host.L("电脑将在 60 秒后重启，重启后会继续这次对话。", "60초 뒤 PC 가 재시작되며, 재시작 후 이 상담을 이어 갑니다.", "The PC restarts in 60 seconds; this chat continues after the restart."));
        }

        private void CancelReboot()
        {
            _host.CancelScheduledReboot();
            // The saved session is dropped as well, so nothing resumes at the next start.
            _host.ClearPendingRebootSession();
            _rebootScheduled = false;
            SetSessionButtons();
            AddNote(_host.L("已取消重启。", "재시작을 취소했습니다.", "The restart was cancelled."));
        }

        // ---------------- end, feedback, consent withdrawal ----------------

        private void EndedByServer(string text)
        {
            if (!string.IsNullOrEmpty(text)) AddMessage(text, false);
            _ended = true;
            // While a reboot is scheduled, the saved session is kept, so the chat resumes after
            // the restart even though the server ended it.
            if (!_rebootScheduled) _host.ClearPendingRebootSession();
            SetSessionButtons();
        }

        private async Task Stop(string reason)
        {
            // Stop runs only once per session. Because _ended is set before the await, a second
            // click finds it ended and returns.
            if (_sessionCode == null || _ended) return;
            _ended = true;
            SetSessionButtons();
            // A failed stop is ignored; the chat counts as ended here either way.
            try { await _client.StopSessionAsync(_sessionCode, _sessionToken, reason); } catch { }
            if (!_rebootScheduled) _host.ClearPendingRebootSession();
        }

        private async void EndByUser()
        {
            await Stop("user_stop");
            // This runs even when the session had already ended and Stop returned early.
            // _sessionCode is still set for the feedback.
            bool solved = await _host.ConfirmDialogAsync(this, _host.L("问题解决了吗？", "문제가 해결되었나요?", "Was the problem solved?"));
            // Any unsent text left in the input box becomes the feedback comment.
            string comment = (_input.Text ?? "").Trim();
            try { await _client.SendFeedbackAsync(_sessionCode, _sessionToken, solved ? "solved" : "not_solved", comment); } catch { }
            AddNote(_host.L("对话已结束，谢谢您的反馈。", "상담을 마쳤습니다. 의견 감사합니다.", "The chat has ended. Thank you for the feedback."));
        }

        private async void WithdrawConsent()
        {
            if (!await _host.ConfirmDialogAsync(this, _host.L("撤回同意后将结束 AI 对话。继续吗？", "동의를 철회하면 AI 상담이 끝납니다. 계속할까요?", "Withdrawing consent ends the AI chat. Continue?"))) return;
            // Failure is ignored, so the stored consent is dropped and the chat ends anyway.
            try { await _client.WithdrawConsentAsync(_sessionCode, _sessionToken); } catch { }
            WriteSetting("ConsentTermsVersion", null);
            await Stop("consent_withdrawn");
            _consent.IsChecked = false;
            _chatPane.Visibility = Visibility.Collapsed;
            _consentPane.Visibility = Visibility.Visible;
            // _ended stays true until the next BeginSession, so no send or poll runs in between.
            _sessionCode = null;
            _host.ShowNoticeDialog(this, _host.NoAiFallbackNotice);
        }

        private void OnClosedWindow()
        {
            // Cleared first, so Open can create a fresh window at once.
            _open = null;
            // The stop goes out before the calls in flight are cancelled; a session that a
            // scheduled reboot will resume is kept.
            Task stop = _rebootScheduled ? Task.CompletedTask : Stop("window_closed");
            // StopSessionAsync gets no token, so this cancel does not abort the stop; it only ends
            // the calls and delays that use _life.
            _life.Cancel();
        }
    }
}
