/*
 * A menu window that sizes its height to its content offers three repair choices and a Close
 * button. Each choice is a button built by MakeOption. Clicking one first closes this menu, then
 * starts its action: basic repair on the owning MainWindow, or AiRepairWindow.Open with 2 or 3. An
 * exception from starting an action is swallowed, so a failed start leaves no window and no
 * message. Each button carries an automation ID.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using Ikev2VPN.Common;
using Ikev2VPN.Views;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// 수리 메뉴 창.
    /// ① 기본 수리 / ② AI 수리(연결 문제) / ③ AI PC 도우미 (연결 중에도 사용 가능)
    /// </summary>
    public class RepairMenuWindow : Window
    {
        /// <summary>
        /// Kept as MainWindow rather than the plain Owner Window, because the option callbacks call
        /// StartBasicRepair and pass it to AiRepairWindow.Open.
        /// </summary>
        private readonly MainWindow _main;

        public RepairMenuWindow(MainWindow owner)
        {
            _main = owner;
            Owner = owner;
            // As the strings passed show, AiGlobals.L takes Chinese, Korean, then English, which
            // is a different order from the L helper in LanHostsWindow.
            Title = AiGlobals.L("修复", "수리", "Repair");
            Width = 440;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(59, 42, 138));

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = AiGlobals.L("请选择修复方式", "수리 방법을 골라 주세요", "Choose a repair option"),
                Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // Close runs before the action, so this menu is already gone when the repair or AI
            // window starts.
            panel.Children.Add(MakeOption("btnTitanRepairBasic",
                AiGlobals.L("① 基础修复", "① 기본 수리", "① Basic Repair"),
                AiGlobals.L("一次性检查并重置 Windows 连接设置（完成后建议重启电脑）。",
                           "윈도우 연결 설정을 한 번에 점검·초기화합니다(끝나면 PC 재부팅 권장).",
                           "Check and reset Windows connection settings in one go (reboot recommended)."),
                () => { Close(); try { _main.StartBasicRepair(); } catch { } }));

            // This option and the next differ only in the number given to AiRepairWindow.Open (2
            // here, 3 next) and in their text.
            panel.Children.Add(MakeOption("btnTitanRepairAiConn",
                AiGlobals.L("② AI 诊断与修复（连接问题）", "② AI 진단·수리 (연결 문제)", "② AI Diagnosis & Repair (connection)"),
                AiGlobals.L("同意条款并确认密码后，在 AI 对话窗中直接检查这台电脑并逐步修复连接问题。",
                           "약관 동의·비밀번호 확인 후 AI 상담창에서 이 PC를 직접 점검하고 단계별로 해결합니다.",
                           "After consent and password check, troubleshoot and fix connection issues in the AI chat."),
                () => { Close(); try { AiRepairWindow.Open(_main, 2, null); } catch { } }));

            panel.Children.Add(MakeOption("btnTitanRepairAiPc",
                AiGlobals.L("③ AI 电脑助手", "③ AI PC 도우미", "③ AI PC Assistant"),
                AiGlobals.L("网页打不开、没有声音、打印机、程序报错或广告弹窗等电脑问题（连接中也可使用）。",
                           "사이트 안 열림·소리·프린터·프로그램 오류·광고 팝업 등 PC 문제(연결 중에도 사용 가능).",
                           "Website, audio, printer, Office, or popup issues on this PC (usable while connected)."),
                () => { Close(); try { AiRepairWindow.Open(_main, 3, null); } catch { } }));

            var close = new Button { Content = AiGlobals.L("关闭", "닫기", "Close"), HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 6, 0, 0) };
            // The Close button gets its own automation ID, like the option buttons.
            AutomationProperties.SetAutomationId(close, "btnTitanRepairClose");
            close.Click += (s, e) => Close();
            panel.Children.Add(close);

            Content = panel;
        }

        /// <summary>
        /// Builds a button whose content is a bold title stacked over a wrapped grey description.
        /// Style is set to null locally so the white background and light border set here apply.
        /// onClick is run on every Click.
        /// </summary>
        private static UIElement MakeOption(string automationId, string title, string desc, Action onClick)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Brushes.Black });
            sp.Children.Add(new TextBlock { Text = desc, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)), Margin = new Thickness(0, 3, 0, 0) });
            var btn = new Button
            {
                Content = sp,
                Style = null,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            AutomationProperties.SetAutomationId(btn, automationId);
            btn.Click += (s, e) => onClick();
            return btn;
        }
    }
}
