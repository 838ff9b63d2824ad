/*
 * A WPF window, built entirely in code, shows the name-to-address pairs that LanHosts found on its
 * own and lets the user edit a manual list of extra pairs. The constructor lays out the controls,
 * fills the manual box from LanHosts.ManualEntries and calls ShowAuto once. "Find again" runs
 * LanHosts.Refresh on a background task and then redraws the automatic list. Save parses the box,
 * hands the valid pairs to LanHosts.SaveManual and calls LanHosts.Apply only while a V2Ray
 * connection is up. The scan and save paths share the _status line for their messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ikev2VPN.Common;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// 公司内网地址登记窗口（NAS / 打印机等）。
    /// 这里自动查到本机已连的网络驱动器 / 网络打印机的服务器名称，再允许手动补充。
    /// </summary>
    public class LanHostsWindow : Window
    {
        private readonly TextBlock _auto;
        private readonly TextBox _manual;
        private readonly TextBlock _status;

        /// <summary>
        /// Picks the string by the current thread culture's two-letter code: "ko" gives the first
        /// argument, "zh" the second, and any other language gives English.
        /// </summary>
        private static string L(string ko, string zh, string en)
        {
            string lang = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (lang == "ko") return ko;
            if (lang == "zh") return zh;
            return en;
        }

        public LanHostsWindow(Window owner)
        {
            Owner = owner;
            Title = L("사내 서버 (NAS·프린터)", "内网服务器 (NAS·打印机)", "Office servers (NAS / printers)");
            Width = 460; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(59, 42, 138));

            var panel = new StackPanel { Margin = new Thickness(16) };
            Brush white = Brushes.White;

            panel.Children.Add(new TextBlock
            {
                Text = L(
                    "V2Ray 로 연결해도 사내 NAS·프린터를 이름으로 열 수 있게, 이 PC 에 연결된 드라이브·프린터의 서버 이름을 자동으로 찾아 둡니다. 자동으로 못 찾은 서버만 아래에 「이름 주소」 형식으로 한 줄씩 적어 주세요.",
                    "为了在 V2Ray 连接时也能用名称打开公司内网的 NAS、打印机，会自动查找本机已连接的网络驱动器和打印机的服务器名称。只有自动找不到的服务器，才需要在下面按「名称 地址」每行填写一个。",
                    "So office NAS / printers still open by name over V2Ray, server names of the drives and printers already connected on this PC are found automatically. Only add the ones that were not found, one per line as \"name address\"."),
                TextWrapping = TextWrapping.Wrap, Foreground = white, Margin = new Thickness(0, 0, 0, 10)
            });

            panel.Children.Add(new TextBlock
            {
                Text = L("자동으로 찾은 서버", "自动找到的服务器", "Found automatically"),
                Foreground = white, FontWeight = FontWeights.Bold
            });
            _auto = new TextBlock { Foreground = white, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), MinHeight = 60 };
            panel.Children.Add(new ScrollViewer { Content = _auto, MaxHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            panel.Children.Add(new TextBlock
            {
                Text = L("직접 추가 (예: NAS 192.168.0.10)", "手动添加（例：NAS 192.168.0.10）", "Add manually (e.g. NAS 192.168.0.10)"),
                Foreground = white, FontWeight = FontWeights.Bold
            });
            // Style is set to null locally so that an implicit TextBox style does not apply, and
            // the explicit white background, black text and border below decide the look.
            _manual = new TextBox
            {
                AcceptsReturn = true, Height = 110,
                Margin = new Thickness(0, 4, 0, 6),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Style = null,
                Background = Brushes.White, Foreground = Brushes.Black,
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Padding = new Thickness(4), FontSize = 13,
                Text = string.Join(Environment.NewLine,
                    LanHosts.ManualEntries().Select(kv => kv.Key + " " + kv.Value))
            };
            panel.Children.Add(_manual);

            panel.Children.Add(new TextBlock
            {
                Text = L("※ 주소는 사내 주소(192.168.x · 10.x · 172.16~31.x)만 됩니다. NAS 주소가 바뀌지 않게 공유기에서 고정해 두세요.",
                        "※ 只能填写内网地址（192.168.x · 10.x · 172.16~31.x）。建议在路由器上为 NAS 固定地址。",
                        "※ Only office addresses (192.168.x / 10.x / 172.16-31.x). Reserve the NAS address on the router so it does not change."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(221, 214, 255)),
                FontSize = 11, Margin = new Thickness(0, 0, 0, 8)
            });

            _status = new TextBlock { Foreground = Brushes.Yellow, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(_status);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button btnScan = new Button { Content = L("다시 찾기", "重新查找", "Find again"), Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            Button btnSave = new Button { Content = L("저장", "保存", "Save"), Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            Button btnClose = new Button { Content = L("닫기", "关闭", "Close"), Padding = new Thickness(12, 4, 12, 4) };
            actions.Children.Add(btnScan);
            actions.Children.Add(btnSave);
            actions.Children.Add(btnClose);
            panel.Children.Add(actions);

            Content = panel;

            btnClose.Click += (s, e) => Close();
            btnSave.Click += (s, e) => Save();
            // Scanning is refused while V2Ray is connected, and only the status text changes in
            // that case.
            btnScan.Click += async (s, e) =>
            {
                if (IsV2RayConnected())
                {
                    _status.Text = L(
                        "V2Ray 로 연결된 동안에는 사내 이름을 새로 찾을 수 없습니다. 연결을 끊고 다시 눌러 주세요.",
                        "V2Ray 连接期间无法重新查找内网名称。请先断开连接再点击。",
                        "Names cannot be looked up while V2Ray is connected. Disconnect and try again.");
                    return;
                }
                _status.Text = L("찾는 중…", "查找中…", "Searching…");
                // The button stays disabled until the refresh ends, so clicks cannot start
                // overlapping refreshes.
                btnScan.IsEnabled = false;
                // Refresh runs on the thread pool so the window stays responsive, and any
                // exception is swallowed. After the await, the code resumes on the UI thread, so
                // the controls below can be touched, and ShowAuto shows whatever AutoEntries then
                // returns.
                await Task.Run(() => { try { LanHosts.Refresh(4000); } catch { } });
                btnScan.IsEnabled = true;
                _status.Text = "";
                ShowAuto();
            };

            ShowAuto();
        }

        /// <summary>
        /// Returns true only when Global.IsConnected is set and selectedProtocol is non-null and
        /// equals "V2RAY". Any exception while reading those values yields false.
        /// </summary>
        private static bool IsV2RayConnected()
        {
            try
            {
                return Global.IsConnected && Global.selectedProtocol != null
                    && Global.selectedProtocol.Equals("V2RAY");
            }
            catch { return false; }
        }

        /// <summary>
        /// An empty result shows a placeholder message, and otherwise each pair appears on its own
        /// line as "key  →  value".
        /// </summary>
        private void ShowAuto()
        {
            var auto = LanHosts.AutoEntries();
            _auto.Text = auto.Count == 0
                ? L("(아직 없음 — 연결된 네트워크 드라이브·프린터가 없거나, 이름이 사내 주소로 풀리지 않았습니다)",
                    "（暂无 — 没有已连接的网络驱动器/打印机，或名称没有解析为内网地址）",
                    "(none yet - no connected network drives / printers, or the names did not resolve to office addresses)")
                : string.Join(Environment.NewLine, auto.Select(kv => kv.Key + "  →  " + kv.Value));
        }

        private void Save()
        {
            // Names are compared case-insensitively, so "nas" followed by "NAS" keeps one entry
            // holding the later line's address.
            var manual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var bad = new List<string>();
            foreach (string raw in (_manual.Text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] p = line.Split(new[] { ' ', '\t', ',', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2 && LanHosts.IsPrivateV4(p[0]) && LanHosts.IsGoodName(p[1]))
                    manual[p[1]] = p[0];
                else if (p.Length == 2 && LanHosts.IsGoodName(p[0]) && LanHosts.IsPrivateV4(p[1]))
                    manual[p[0]] = p[1];
                else
                    bad.Add(line);
            }
            // Rejected lines are listed, but the valid pairs are still saved.
            if (bad.Count > 0)
                _status.Text = L("이 줄은 저장하지 않았습니다(이름 + 사내 주소 형식이 아님): ",
                                 "以下行未保存（不是「名称 + 内网地址」格式）：",
                                 "Not saved (not \"name + office address\"): ") + string.Join(" / ", bad);

            // Saving always happens, even with an empty dictionary when the box is empty or every
            // line was rejected. Apply runs only while V2Ray is connected, and its errors are
            // ignored.
            LanHosts.SaveManual(manual);
            if (IsV2RayConnected()) { try { LanHosts.Apply(); } catch { } }
            // "Saved." is written only when no line was rejected, so a warning about bad lines
            // stays visible.
            if (bad.Count == 0) _status.Text = L("저장했습니다.", "已保存。", "Saved.");
        }
    }
}
