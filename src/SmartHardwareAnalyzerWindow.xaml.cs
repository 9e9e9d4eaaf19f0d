/*
 * Runs a hardware "what-if" window: the user picks a CPU, GPU and RAM size, and the window turns
 * their fixed scores into an overall 0–100 score, a bottleneck label, readiness text, load
 * percentages and per-game FPS estimates. On Loaded, the hardware lists are filled, bound to the
 * combo boxes, and the panels are set to placeholders. The Run button checks all three picks, then
 * RunSimulation writes the text panels, calls SimulateLoad, and calls BuildGameEstimates.
 * BuildGameEstimates caches three FPS tiers per game in _games, so the quality buttons only redraw
 * cards from that cache. A WM_GETMINMAXINFO hook sizes the maximized borderless window to the
 * monitor work area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
namespace GalvaZa
{
    public partial class SmartHardwareAnalyzerWindow : Window
    {
        /// <summary>
        /// Win32 message sent before a window is sized or maximized; its lParam points to a
        /// MINMAXINFO block that the handler may edit in place.
        /// </summary>
        const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Makes MonitorFromWindow return the nearest monitor when the window lies on none, so the
        /// handler gets a handle in most cases.
        /// </summary>
        const int MONITOR_DEFAULTTONEAREST = 2;
 
        /// <summary>
        /// Returns the handle of the monitor holding most of the window; WmGetMinMaxInfo checks it
        /// against IntPtr.Zero before use.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        /// <summary>
        /// MONITORINFO is a class, so it is passed by reference and the native call fills the
        /// caller's instance directly.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool GetMonitorInfo(IntPtr mon, MONITORINFO lpmi);
 
        /// <summary>
        /// Sequential layouts here mirror the native structs field for field, which lets Marshal
        /// copy them to and from unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x; public int y; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int left, top, right, bottom; }
        /// <summary>
        /// cbSize is set to the marshalled size at construction, because GetMonitorInfo needs it
        /// filled in before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MONITORINFO { public int cbSize = Marshal.SizeOf(typeof(MONITORINFO)); public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
        /// <summary>
        /// ptMaxPosition and ptMaxSize are the only fields the handler changes; the rest are copied
        /// back unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }
 
        /// <summary>
        /// Filled by LoadHardwareData. LookupFps also reads it to find GPU scores by name, so every
        /// GPU named in the benchmark table needs an entry here for the scaled lookup to find it.
        /// </summary>
        private readonly List<HardwareOption> _cpus   = new();
        private readonly List<HardwareOption> _gpus   = new();
        /// <summary>
        /// Each entry must read "&lt;number&gt; GB". RunSimulationButton_Click strips " GB" and
        /// parses the rest with int.Parse, which throws on any other format.
        /// </summary>
        private readonly List<string>         _ramOpts = new() { "8 GB", "16 GB", "32 GB", "64 GB" };
        /// <summary>
        /// Holds the estimates from the last simulation. RenderFpsCards and QualityBtn_Click read
        /// it, and ResetUi empties it so a later quality change draws nothing.
        /// </summary>
        private readonly List<GameProfileEstimate> _games = new();
 
        /// <summary>
        /// Chooses which of the three cached FPS values each card shows. It starts at Normal and
        /// changes only through QualityBtn_Click.
        /// </summary>
        private QualityMode _currentQuality = QualityMode.Normal;
 
        // ── benchmark reference database ─────────────────────────────────────
        // format: { gpu name, game key } -> reference FPS values; index 1 is the normal-quality value
        static readonly Dictionary<(string gpu, string game), int[]> _benchDb = new()
        {
            // CS2
            { ("NVIDIA RTX 2060","CS2"),      new[]{ 190, 155, 120, 70 } },
            { ("NVIDIA RTX 2070","CS2"),      new[]{ 230, 185, 145, 85 } },
            { ("NVIDIA RTX 2080","CS2"),      new[]{ 275, 220, 175, 100 } },
            { ("NVIDIA RTX 3050","CS2"),      new[]{ 175, 140, 110, 65 } },
            { ("NVIDIA RTX 3060","CS2"),      new[]{ 230, 185, 145, 85 } },
            { ("NVIDIA RTX 3070","CS2"),      new[]{ 300, 240, 190, 110 } },
            { ("NVIDIA RTX 3080","CS2"),      new[]{ 370, 295, 235, 135 } },
            { ("NVIDIA RTX 3090","CS2"),      new[]{ 410, 330, 260, 155 } },
            { ("NVIDIA RTX 4060","CS2"),      new[]{ 310, 250, 195, 115 } },
            { ("NVIDIA RTX 4060 Ti","CS2"),   new[]{ 360, 290, 230, 135 } },
            { ("NVIDIA RTX 4070","CS2"),      new[]{ 435, 350, 275, 165 } },
            { ("NVIDIA RTX 4070 Ti","CS2"),   new[]{ 490, 395, 310, 185 } },
            { ("NVIDIA RTX 4080","CS2"),      new[]{ 540, 435, 340, 205 } },
            { ("NVIDIA RTX 4090","CS2"),      new[]{ 600, 480, 375, 225 } },
            { ("NVIDIA RTX 5060","CS2"),      new[]{ 390, 315, 248, 148 } },
            { ("NVIDIA RTX 5070","CS2"),      new[]{ 490, 395, 310, 185 } },
            { ("NVIDIA RTX 5080","CS2"),      new[]{ 590, 475, 373, 223 } },
            { ("NVIDIA RTX 5090","CS2"),      new[]{ 680, 545, 428, 256 } },
            { ("AMD RX 5600 XT","CS2"),       new[]{ 190, 152, 118, 70 } },
            { ("AMD RX 5700 XT","CS2"),       new[]{ 245, 195, 155, 90 } },
            { ("AMD RX 6600","CS2"),          new[]{ 260, 208, 163, 96 } },
            { ("AMD RX 6700 XT","CS2"),       new[]{ 330, 264, 207, 122 } },
            { ("AMD RX 6800","CS2"),          new[]{ 390, 312, 245, 145 } },
            { ("AMD RX 6900 XT","CS2"),       new[]{ 445, 356, 280, 165 } },
            { ("AMD RX 7600","CS2"),          new[]{ 315, 252, 198, 117 } },
            { ("AMD RX 7700 XT","CS2"),       new[]{ 395, 316, 248, 147 } },
            { ("AMD RX 7800 XT","CS2"),       new[]{ 450, 360, 283, 167 } },
            { ("AMD RX 7900 XTX","CS2"),      new[]{ 545, 435, 342, 202 } },

            // Valorant
            { ("NVIDIA RTX 2060","Valorant"),  new[]{ 260, 200, 155, 90 } },
            { ("NVIDIA RTX 2070","Valorant"),  new[]{ 320, 245, 190, 110 } },
            { ("NVIDIA RTX 2080","Valorant"),  new[]{ 385, 295, 230, 135 } },
            { ("NVIDIA RTX 3050","Valorant"),  new[]{ 245, 188, 147, 86 } },
            { ("NVIDIA RTX 3060","Valorant"),  new[]{ 320, 245, 190, 112 } },
            { ("NVIDIA RTX 3070","Valorant"),  new[]{ 410, 315, 245, 144 } },
            { ("NVIDIA RTX 3080","Valorant"),  new[]{ 510, 390, 304, 178 } },
            { ("NVIDIA RTX 3090","Valorant"),  new[]{ 570, 437, 340, 200 } },
            { ("NVIDIA RTX 4060","Valorant"),  new[]{ 440, 337, 263, 154 } },
            { ("NVIDIA RTX 4060 Ti","Valorant"),new[]{ 510, 390, 305, 179 } },
            { ("NVIDIA RTX 4070","Valorant"),  new[]{ 600, 460, 358, 210 } },
            { ("NVIDIA RTX 4070 Ti","Valorant"),new[]{ 670, 513, 400, 235 } },
            { ("NVIDIA RTX 4080","Valorant"),  new[]{ 730, 560, 436, 256 } },
            { ("NVIDIA RTX 4090","Valorant"),  new[]{ 810, 620, 483, 284 } },
            { ("NVIDIA RTX 5090","Valorant"),  new[]{ 920, 705, 549, 323 } },
            { ("AMD RX 7900 XTX","Valorant"),  new[]{ 740, 567, 442, 260 } },
            { ("AMD RX 7800 XT","Valorant"),   new[]{ 612, 469, 366, 215 } },
            { ("AMD RX 7600","Valorant"),      new[]{ 435, 333, 260, 153 } },

            // Fortnite
            { ("NVIDIA RTX 2060","Fortnite"),  new[]{ 145, 110, 82, 45 } },
            { ("NVIDIA RTX 3060","Fortnite"),  new[]{ 200, 152, 112, 62 } },
            { ("NVIDIA RTX 3070","Fortnite"),  new[]{ 260, 197, 146, 82 } },
            { ("NVIDIA RTX 3080","Fortnite"),  new[]{ 325, 245, 182, 102 } },
            { ("NVIDIA RTX 4060","Fortnite"),  new[]{ 270, 205, 152, 84 } },
            { ("NVIDIA RTX 4070","Fortnite"),  new[]{ 380, 288, 214, 120 } },
            { ("NVIDIA RTX 4080","Fortnite"),  new[]{ 490, 372, 275, 154 } },
            { ("NVIDIA RTX 4090","Fortnite"),  new[]{ 570, 432, 320, 180 } },
            { ("NVIDIA RTX 5090","Fortnite"),  new[]{ 650, 492, 365, 205 } },
            { ("AMD RX 7900 XTX","Fortnite"),  new[]{ 475, 360, 267, 150 } },
            { ("AMD RX 7800 XT","Fortnite"),   new[]{ 370, 281, 208, 117 } },

            // Warzone
            { ("NVIDIA RTX 2060","Warzone"),   new[]{ 108, 82, 62, 34 } },
            { ("NVIDIA RTX 3060","Warzone"),   new[]{ 148, 112, 84, 46 } },
            { ("NVIDIA RTX 3070","Warzone"),   new[]{ 190, 144, 108, 60 } },
            { ("NVIDIA RTX 3080","Warzone"),   new[]{ 238, 180, 135, 76 } },
            { ("NVIDIA RTX 4060","Warzone"),   new[]{ 198, 150, 112, 63 } },
            { ("NVIDIA RTX 4070","Warzone"),   new[]{ 280, 212, 158, 89 } },
            { ("NVIDIA RTX 4080","Warzone"),   new[]{ 360, 272, 203, 114 } },
            { ("NVIDIA RTX 4090","Warzone"),   new[]{ 415, 314, 234, 132 } },
            { ("NVIDIA RTX 5090","Warzone"),   new[]{ 472, 357, 266, 150 } },
            { ("AMD RX 7900 XTX","Warzone"),   new[]{ 390, 295, 220, 124 } },
            { ("AMD RX 7800 XT","Warzone"),    new[]{ 295, 224, 167, 94 } },

            // Apex Legends
            { ("NVIDIA RTX 2060","Apex"),      new[]{ 150, 115, 88, 50 } },
            { ("NVIDIA RTX 3060","Apex"),      new[]{ 205, 156, 120, 68 } },
            { ("NVIDIA RTX 3070","Apex"),      new[]{ 265, 202, 155, 88 } },
            { ("NVIDIA RTX 3080","Apex"),      new[]{ 335, 255, 196, 111 } },
            { ("NVIDIA RTX 4060","Apex"),      new[]{ 275, 210, 161, 91 } },
            { ("NVIDIA RTX 4070","Apex"),      new[]{ 385, 293, 225, 127 } },
            { ("NVIDIA RTX 4080","Apex"),      new[]{ 498, 379, 291, 165 } },
            { ("NVIDIA RTX 4090","Apex"),      new[]{ 575, 437, 335, 190 } },
            { ("NVIDIA RTX 5090","Apex"),      new[]{ 654, 497, 381, 215 } },
            { ("AMD RX 7900 XTX","Apex"),      new[]{ 535, 407, 312, 177 } },

            // Cyberpunk 2077
            { ("NVIDIA RTX 2060","Cyberpunk"), new[]{ 55, 42, 30, 16 } },
            { ("NVIDIA RTX 2070","Cyberpunk"), new[]{ 68, 52, 37, 20 } },
            { ("NVIDIA RTX 2080","Cyberpunk"), new[]{ 82, 63, 45, 24 } },
            { ("NVIDIA RTX 3050","Cyberpunk"), new[]{ 52, 40, 28, 15 } },
            { ("NVIDIA RTX 3060","Cyberpunk"), new[]{ 73, 56, 40, 21 } },
            { ("NVIDIA RTX 3070","Cyberpunk"), new[]{ 98, 75, 54, 29 } },
            { ("NVIDIA RTX 3080","Cyberpunk"), new[]{ 128, 97, 70, 38 } },
            { ("NVIDIA RTX 3090","Cyberpunk"), new[]{ 145, 110, 80, 43 } },
            { ("NVIDIA RTX 4060","Cyberpunk"), new[]{ 105, 80, 58, 31 } },
            { ("NVIDIA RTX 4060 Ti","Cyberpunk"),new[]{128, 97, 70, 38 } },
            { ("NVIDIA RTX 4070","Cyberpunk"), new[]{ 165, 125, 90, 49 } },
            { ("NVIDIA RTX 4070 Ti","Cyberpunk"),new[]{198, 150, 108, 59 } },
            { ("NVIDIA RTX 4080","Cyberpunk"), new[]{ 238, 180, 130, 71 } },
            { ("NVIDIA RTX 4090","Cyberpunk"), new[]{ 285, 217, 156, 85 } },
            { ("NVIDIA RTX 5080","Cyberpunk"), new[]{ 320, 243, 175, 96 } },
            { ("NVIDIA RTX 5090","Cyberpunk"), new[]{ 375, 285, 205, 113 } },
            { ("AMD RX 5700 XT","Cyberpunk"),  new[]{ 62, 47, 34, 18 } },
            { ("AMD RX 6600","Cyberpunk"),     new[]{ 70, 53, 38, 20 } },
            { ("AMD RX 6700 XT","Cyberpunk"),  new[]{ 95, 72, 52, 28 } },
            { ("AMD RX 6800","Cyberpunk"),     new[]{ 122, 93, 67, 36 } },
            { ("AMD RX 6900 XT","Cyberpunk"),  new[]{ 140, 106, 77, 42 } },
            { ("AMD RX 7600","Cyberpunk"),     new[]{ 105, 80, 58, 31 } },
            { ("AMD RX 7700 XT","Cyberpunk"),  new[]{ 132, 100, 72, 39 } },
            { ("AMD RX 7800 XT","Cyberpunk"),  new[]{ 155, 118, 85, 46 } },
            { ("AMD RX 7900 XTX","Cyberpunk"), new[]{ 220, 167, 121, 66 } },

            // GTA V / GTA Online
            { ("NVIDIA RTX 3060","GTAV"),      new[]{ 145, 112, 85, 50 } },
            { ("NVIDIA RTX 3080","GTAV"),      new[]{ 225, 172, 130, 76 } },
            { ("NVIDIA RTX 4070","GTAV"),      new[]{ 270, 207, 156, 92 } },
            { ("NVIDIA RTX 4090","GTAV"),      new[]{ 385, 295, 222, 131 } },
            { ("AMD RX 7900 XTX","GTAV"),      new[]{ 350, 268, 202, 119 } },

            // Elden Ring
            { ("NVIDIA RTX 3060","EldenRing"), new[]{ 78, 60, 44, 24 } },
            { ("NVIDIA RTX 3070","EldenRing"), new[]{ 100, 76, 56, 30 } },
            { ("NVIDIA RTX 3080","EldenRing"), new[]{ 120, 92, 68, 37 } },
            { ("NVIDIA RTX 4070","EldenRing"), new[]{ 145, 110, 81, 44 } },
            { ("NVIDIA RTX 4080","EldenRing"), new[]{ 180, 137, 101, 55 } },
            { ("NVIDIA RTX 4090","EldenRing"), new[]{ 215, 164, 121, 66 } },
            { ("AMD RX 7900 XTX","EldenRing"), new[]{ 195, 149, 110, 60 } },

            // Microsoft Flight Simulator 2024
            { ("NVIDIA RTX 3060","MSFS"),      new[]{ 50, 38, 28, 15 } },
            { ("NVIDIA RTX 3080","MSFS"),      new[]{ 75, 57, 42, 23 } },
            { ("NVIDIA RTX 4070","MSFS"),      new[]{ 90, 69, 51, 28 } },
            { ("NVIDIA RTX 4080","MSFS"),      new[]{ 115, 88, 65, 36 } },
            { ("NVIDIA RTX 4090","MSFS"),      new[]{ 135, 103, 76, 42 } },
            { ("AMD RX 7900 XTX","MSFS"),      new[]{ 120, 92, 68, 37 } },

            // Forza Horizon 5
            { ("NVIDIA RTX 3060","ForzaH5"),   new[]{ 100, 76, 58, 33 } },
            { ("NVIDIA RTX 3080","ForzaH5"),   new[]{ 160, 122, 93, 53 } },
            { ("NVIDIA RTX 4070","ForzaH5"),   new[]{ 195, 148, 113, 65 } },
            { ("NVIDIA RTX 4090","ForzaH5"),   new[]{ 290, 221, 168, 97 } },
            { ("AMD RX 7900 XTX","ForzaH5"),   new[]{ 265, 202, 154, 89 } },
        };
 
        // quality index: 0=performance, 1=normal, 2=ultra
        static readonly double[] _qualMul = { 1.45, 1.00, 0.62 };
 
        // name, icon, benchmark key, CPU weight, note
        static readonly (string name, string icon, string key, double cpuW, string note)[] _gameDefs =
        {
            ("Counter-Strike 2",          "💣", "CS2",       0.65, "Heavily CPU-bound. High-frequency cores are key."),
            ("Valorant",                  "⚡", "Valorant",  0.62, "UE4, optimised. CPU clock speed is the bottleneck."),
            ("Fortnite",                  "🎯", "Fortnite",  0.52, "UE5 Nanite/Lumen. CPU critical in build fights."),
            ("Warzone",                   "🔫", "Warzone",   0.35, "IW Engine — GPU-heavy at Ultra. 16 GB RAM minimum."),
            ("Apex Legends",              "🦅", "Apex",      0.42, "Modified Source. GPU dominant. Ping matters."),
            ("Cyberpunk 2077",            "🌆", "Cyberpunk", 0.25, "Heavily GPU-bound. DLSS 3 recommended at 1440p+."),
            ("Elden Ring",                "⚔", "EldenRing", 0.40, "DX12 well-optimised. GPU-bound at high res."),
            ("GTA V / GTA Online",        "🚙", "GTAV",      0.42, "RAGE engine. Both CPU and GPU matter on Ultra."),
            ("Microsoft Flight Sim 2024", "✈", "MSFS",      0.55, "CPU + GPU both critical. Very demanding title."),
            ("Forza Horizon 5",           "🏎", "ForzaH5",   0.38, "Excellent PC port. GPU-bound at high settings."),
        };
 
        /// <summary>
        /// Event wiring order matters. The hook is added in SourceInitialized because the window
        /// handle exists only from then on. Loaded fills the lists before binding them, since
        /// BindSelectors copies them with ToList.
        /// </summary>
        public SmartHardwareAnalyzerWindow()
        {
            // Must run first, because the title-bar button handlers below use controls that this
            // call creates.
            InitializeComponent();
            FeatureWindowRuntime.Attach(this, true, true, true);
            // The null-conditional skips the hook if no HwndSource is found, and maximizing then
            // falls back to default sizing.
            SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            // ResetUi runs last so the panels start in placeholder state, after the combo boxes
            // have their items.
            Loaded += (s, e) => { LoadHardwareData(); BindSelectors(); ResetUi(); };
            MinimizeButton.Click += (s,e) => WindowState = WindowState.Minimized;
            MaximizeButton.Click += (s,e) => ToggleWindowState();
            CloseButton.Click    += (s,e) => Close();
        }
 
        // ── WndProc so maximise doesn't cover taskbar ─────────────────────────
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Marking the message handled stops WPF's default processing, so the edited MINMAXINFO
            // is final. Any other message passes through with handled left false.
            if (msg == WM_GETMINMAXINFO) { WmGetMinMaxInfo(hwnd, lParam); handled = true; }
            return IntPtr.Zero;
        }
        void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            // The struct is copied out of native memory, edited as a copy, and written back at the
            // end. Only the final StructureToPtr makes the changes visible to Windows.
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            // If no monitor handle comes back, the block is written back unchanged and Windows
            // keeps its own maximize bounds.
            var mon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (mon != IntPtr.Zero)
            {
                var info = new MONITORINFO();
                GetMonitorInfo(mon, info);
                // ptMaxPosition is relative to the monitor's top-left corner, so the work-area
                // offset is taken from rcMonitor. For example, a taskbar on the left 48 pixels
                // wide gives x = 48.
                mmi.ptMaxPosition.x = Math.Abs(info.rcWork.left   - info.rcMonitor.left);
                mmi.ptMaxPosition.y = Math.Abs(info.rcWork.top    - info.rcMonitor.top);
                // The maximized size is the work-area width and height. A 1920×1080 monitor with a
                // 40-pixel bottom taskbar gives 1920×1040.
                mmi.ptMaxSize.x     = Math.Abs(info.rcWork.right  - info.rcWork.left);
                mmi.ptMaxSize.y     = Math.Abs(info.rcWork.bottom - info.rcWork.top);
            }
            // Writes the edited block back into the buffer Windows passed in; skipping this would
            // discard every change above.
            Marshal.StructureToPtr(mmi, lParam, true);
        }
        /// <summary>
        /// Shared by the maximize button and the title-bar double-click, so both toggle the same
        /// state.
        /// </summary>
        void ToggleWindowState() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
 
        // ── hardware dataset ──────────────────────────────────────────────────
        void LoadHardwareData()
        {
            // Clearing first keeps the lists from doubling if this runs more than once. The last
            // argument of each entry is the Score that all the formulas below read.
            _cpus.Clear();
            _gpus.Clear();
            _cpus.AddRange(new[]{
                new HardwareOption("Intel Core i3-10100","Intel","CPU",40),
                new HardwareOption("Intel Core i3-12100","Intel","CPU",55),
                new HardwareOption("Intel Core i3-13100","Intel","CPU",58),
                new HardwareOption("Intel Core i3-14100","Intel","CPU",62),
                new HardwareOption("Intel Core i5-10400","Intel","CPU",52),
                new HardwareOption("Intel Core i5-11400","Intel","CPU",58),
                new HardwareOption("Intel Core i5-12400","Intel","CPU",70),
                new HardwareOption("Intel Core i5-13400","Intel","CPU",76),
                new HardwareOption("Intel Core i5-13600K","Intel","CPU",88),
                new HardwareOption("Intel Core i5-14600K","Intel","CPU",91),
                new HardwareOption("Intel Core i7-10700K","Intel","CPU",64),
                new HardwareOption("Intel Core i7-12700K","Intel","CPU",84),
                new HardwareOption("Intel Core i7-13700K","Intel","CPU",94),
                new HardwareOption("Intel Core i7-14700K","Intel","CPU",97),
                new HardwareOption("Intel Core i9-12900K","Intel","CPU",90),
                new HardwareOption("Intel Core i9-13900K","Intel","CPU",98),
                new HardwareOption("Intel Core i9-14900K","Intel","CPU",100),
                new HardwareOption("Intel Core Ultra 9 285K","Intel","CPU",105),
            });
            // CPU scores can go above 100, up to 130. Later formulas clamp the results, and
            // BuildGameEstimates clamps the CPU score itself to 35..130.
            _cpus.AddRange(new[]{
                new HardwareOption("AMD Ryzen 3 3100","AMD","CPU",35),
                new HardwareOption("AMD Ryzen 5 3600","AMD","CPU",52),
                new HardwareOption("AMD Ryzen 5 5600X","AMD","CPU",74),
                new HardwareOption("AMD Ryzen 5 7600","AMD","CPU",86),
                new HardwareOption("AMD Ryzen 5 7600X","AMD","CPU",88),
                new HardwareOption("AMD Ryzen 7 5700X","AMD","CPU",72),
                new HardwareOption("AMD Ryzen 7 5800X","AMD","CPU",80),
                new HardwareOption("AMD Ryzen 7 7700X","AMD","CPU",92),
                new HardwareOption("AMD Ryzen 7 7800X3D","AMD","CPU",106),
                new HardwareOption("AMD Ryzen 7 9700X","AMD","CPU",104),
                new HardwareOption("AMD Ryzen 9 5900X","AMD","CPU",86),
                new HardwareOption("AMD Ryzen 9 7900X","AMD","CPU",95),
                new HardwareOption("AMD Ryzen 9 7950X3D","AMD","CPU",112),
                new HardwareOption("AMD Ryzen 9 9800X3D","AMD","CPU",130),
                new HardwareOption("AMD Ryzen 9 9900X","AMD","CPU",108),
            });
            // GPU names must match the benchmark table keys character for character. A name
            // missing from the table for a game goes through LookupFps's nearest-score scaling
            // instead.
            _gpus.AddRange(new[]{
                new HardwareOption("NVIDIA RTX 2060","NVIDIA","GPU",48),
                new HardwareOption("NVIDIA RTX 2070","NVIDIA","GPU",58),
                new HardwareOption("NVIDIA RTX 2080","NVIDIA","GPU",66),
                new HardwareOption("NVIDIA RTX 3050","NVIDIA","GPU",46),
                new HardwareOption("NVIDIA RTX 3060","NVIDIA","GPU",62),
                new HardwareOption("NVIDIA RTX 3070","NVIDIA","GPU",78),
                new HardwareOption("NVIDIA RTX 3080","NVIDIA","GPU",92),
                new HardwareOption("NVIDIA RTX 3090","NVIDIA","GPU",98),
                new HardwareOption("NVIDIA RTX 4060","NVIDIA","GPU",70),
                new HardwareOption("NVIDIA RTX 4060 Ti","NVIDIA","GPU",78),
                new HardwareOption("NVIDIA RTX 4070","NVIDIA","GPU",90),
                new HardwareOption("NVIDIA RTX 4070 Ti","NVIDIA","GPU",98),
                new HardwareOption("NVIDIA RTX 4080","NVIDIA","GPU",108),
                new HardwareOption("NVIDIA RTX 4090","NVIDIA","GPU",116),
                new HardwareOption("NVIDIA RTX 5060","NVIDIA","GPU",82),
                new HardwareOption("NVIDIA RTX 5070","NVIDIA","GPU",98),
                new HardwareOption("NVIDIA RTX 5080","NVIDIA","GPU",112),
                new HardwareOption("NVIDIA RTX 5090","NVIDIA","GPU",130),
            });
            // AMD GPUs share the same score scale as NVIDIA, so score differences compare across
            // brands in both bottleneck checks.
            _gpus.AddRange(new[]{
                new HardwareOption("AMD RX 5600 XT","AMD","GPU",44),
                new HardwareOption("AMD RX 5700 XT","AMD","GPU",56),
                new HardwareOption("AMD RX 6600","AMD","GPU",58),
                new HardwareOption("AMD RX 6700 XT","AMD","GPU",74),
                new HardwareOption("AMD RX 6800","AMD","GPU",84),
                new HardwareOption("AMD RX 6900 XT","AMD","GPU",94),
                new HardwareOption("AMD RX 7600","AMD","GPU",70),
                new HardwareOption("AMD RX 7700 XT","AMD","GPU",84),
                new HardwareOption("AMD RX 7800 XT","AMD","GPU",94),
                new HardwareOption("AMD RX 7900 XTX","AMD","GPU",108),
            });
        }
 
        /// <summary>
        /// ItemsSource gets sorted copies, ordered by brand and then name, so AMD entries come
        /// before Intel or NVIDIA entries. Later edits to _cpus or _gpus do not show until this
        /// runs again.
        /// </summary>
        void BindSelectors()
        {
            CpuComboBox.ItemsSource = _cpus.OrderBy(x=>x.Brand).ThenBy(x=>x.Name).ToList();
            CpuComboBox.DisplayMemberPath = "Name";
            GpuComboBox.ItemsSource = _gpus.OrderBy(x=>x.Brand).ThenBy(x=>x.Name).ToList();
            GpuComboBox.DisplayMemberPath = "Name";
            // The RAM box binds straight to the string list, so its SelectedItem is a string
            // rather than a HardwareOption.
            RamComboBox.ItemsSource = _ramOpts;
        }
 
        // ── quality selector ─────────────────────────────────────────────────
        private void QualityBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only Button senders are handled. The button's Name picks the mode, and any other
            // name falls back to Normal.
            if (sender is not Button btn) return;
            _currentQuality = btn.Name switch
            {
                "QualPerfBtn"  => QualityMode.Performance,
                "QualNormBtn"  => QualityMode.Normal,
                "QualUltraBtn" => QualityMode.Ultra,
                _              => QualityMode.Normal
            };
            // Update radio visuals
            QualPerfBtn.Tag  = btn == QualPerfBtn  ? "on" : null;
            // Sets Tag to "on" for exactly one of the three buttons and clears the others. A
            // button outside the three names leaves all three cleared.
            QualNormBtn.Tag  = btn == QualNormBtn  ? "on" : null;
            QualUltraBtn.Tag = btn == QualUltraBtn ? "on" : null;
            // Re-render cards with new quality
            if (_games.Count > 0) RenderFpsCards();
        }
 
        // ── UI events ─────────────────────────────────────────────────────────
        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On a double-click it returns before DragMove, so the click only toggles maximize and
            // does not also start a drag.
            if (e.ClickCount == 2) { ToggleWindowState(); return; }
            DragMove();
        }
        /// <summary>
        /// Refreshes only the quick summary texts; nothing is computed until the Run button is
        /// pressed.
        /// </summary>
        private void HardwareSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateQuickSummary();
 
        /// <summary>
        /// Pattern checks confirm all three selections and their types before anything runs; a
        /// missing one shows an information box and stops.
        /// </summary>
        private void RunSimulationButton_Click(object sender, RoutedEventArgs e)
        {
            if (CpuComboBox.SelectedItem is not HardwareOption cpu || GpuComboBox.SelectedItem is not HardwareOption gpu || RamComboBox.SelectedItem is not string ram)
            { MessageBox.Show("Please select a CPU, GPU and RAM amount before running the simulation.","Smart Hardware Analyzer",MessageBoxButton.OK,MessageBoxImage.Information); return; }
            // For example, "32 GB" becomes 32, and that integer drives the RAM tiers in every
            // helper below.
            int ramGb = int.Parse(ram.Replace(" GB",""));
            RunSimulation(cpu, gpu, ramGb);
        }
 
        /// <summary>
        /// ResetUi runs after the selections are cleared, so its placeholder texts are what stay on
        /// screen.
        /// </summary>
        private void ResetAnalyzerButton_Click(object sender, RoutedEventArgs e)
        { CpuComboBox.SelectedIndex=-1; GpuComboBox.SelectedIndex=-1; RamComboBox.SelectedIndex=-1; ResetUi(); }
 
        /// <summary>
        /// Gives a live preview before the simulation. It uses the same ±12 score gap as
        /// GetBottleneck, but with hyphenated labels ("CPU-limited") that differ from the "CPU
        /// Limited" strings later compared in code.
        /// </summary>
        void UpdateQuickSummary()
        {
            SelectedCpuText.Text = CpuComboBox.SelectedItem is HardwareOption c ? $"CPU: {c.Name}" : "CPU: --";
            SelectedGpuText.Text = GpuComboBox.SelectedItem is HardwareOption g ? $"GPU: {g.Name}" : "GPU: --";
            SelectedRamText.Text = RamComboBox.SelectedItem is string r          ? $"RAM: {r}"   : "RAM: --";
            // For example, CPU 70 against GPU 92 gives diff −22, which is below −12, so the CPU is
            // reported as the limiting part. A gap of 12 or less either way counts as balanced.
            if (CpuComboBox.SelectedItem is HardwareOption cc && GpuComboBox.SelectedItem is HardwareOption gg)
            { int diff = cc.Score-gg.Score; BottleneckText.Text = Math.Abs(diff)<=12?"Bottleneck: Balanced":diff<-12?"Bottleneck: CPU-limited":"Bottleneck: GPU-limited"; }
            else BottleneckText.Text = "Bottleneck: --";
            // Readiness here only reports whether all three boxes are filled; RunSimulation later
            // replaces it with a graded readiness value.
            ReadinessText.Text = CpuComboBox.SelectedItem is not null && GpuComboBox.SelectedItem is not null && RamComboBox.SelectedItem is not null
                ? "Ready to simulate ▶" : "Select all three components";
        }
 
        // ── main simulation ───────────────────────────────────────────────────
        void RunSimulation(HardwareOption cpu, HardwareOption gpu, int ramGb)
        {
            // The overall score weights CPU 40%, GPU 48% and RAM 12%. For example, CPU 70, GPU 62
            // and 16 GB (RAM score 72) give 28 + 29.76 + 8.64 = 66.4, which rounds to 66.
            // Math.Round rounds exact halves to the even integer.
            int ramScore = GetRamScore(ramGb);
            int score    = Clamp((int)Math.Round(cpu.Score*0.40 + gpu.Score*0.48 + ramScore*0.12), 0, 100);
            // These strings, "Balanced", "GPU Limited" and "CPU Limited", are compared literally
            // in BuildWarnings, BuildRecommendations, GetBottleneckDesc and BuildGameEstimates, so
            // they must stay identical everywhere.
            string bn    = GetBottleneck(cpu, gpu);
            string cat   = GetBuildCategory(score);
            // Readiness depends on both score and RAM. A score of 66 with 16 GB misses the 70
            // needed for "Excellent" and lands on "Good".
            string ready = GetReadiness(score, ramGb);
 
            PerformanceScoreText.Text    = $"{score} / 100";
            PerformanceCategoryText.Text = cat;
            // Colours the category green at 80 and above, amber from 60 to 79, and red below 60. A
            // score of 66 shows amber.
            PerformanceCategoryText.Foreground = score>=80?new SolidColorBrush(Color.FromRgb(0,230,118)):score>=60?new SolidColorBrush(Color.FromRgb(240,180,48)):new SolidColorBrush(Color.FromRgb(226,75,74));
            SelectedCpuText.Text = $"CPU: {cpu.Name}";
            SelectedGpuText.Text = $"GPU: {gpu.Name}";
            SelectedRamText.Text = $"RAM: {ramGb} GB";
            BottleneckText.Text  = $"Bottleneck: {bn}";
            ReadinessText.Text   = $"Readiness: {ready}";
            WarningsText.Text    = BuildWarnings(cpu, gpu, ramGb, bn, score);
            RecommendationsText.Text = BuildRecommendations(cpu, gpu, ramGb, bn, score);
 
            // The detail panels are looked up from the label strings just produced, so a label
            // with no matching description gets the fallback text.
            CpuGpuBalanceText.Text    = bn;
            CpuGpuBalanceSubText.Text = GetBottleneckDesc(bn);
            BuildCategoryText.Text    = cat;
            BuildCategorySubText.Text = GetCategoryDesc(cat);
            ReadinessBigText.Text     = ready;
            ReadinessBigSubText.Text  = GetReadinessDesc(ready);
 
            // Load percentages come from raw scores, independent of the FPS model.
            // BuildGameEstimates runs last because it ends by redrawing the FPS cards.
            SimulateLoad(cpu, gpu, ramGb, score);
            BuildGameEstimates(cpu, gpu, ramGb, bn, score);
        }
 
        // ── FPS estimation engine ─────────────────────────────────────────────
        int LookupFps(string gpuName, string gameKey)
        {
            // An exact table hit returns the normal-quality value unscaled; quality, CPU and RAM
            // factors are applied later by GetFpsForQuality.
            if (_benchDb.TryGetValue((gpuName, gameKey), out var arr)) return arr[1]; // normal = index 1
            // fuzzy: find nearest GPU with same game
            var candidates = _benchDb.Keys.Where(k => k.game == gameKey).ToList();
            // Candidates are all table entries for this game under any GPU. With the tables shown,
            // every game key has entries, so this branch is taken whenever the exact pair is
            // missing.
            if (candidates.Any())
            {
                // pick closest score
                int targetScore = _gpus.FirstOrDefault(g=>g.Name==gpuName)?.Score ?? 70;
                // Keeps the candidate GPU with the smallest score gap. A strict < means that on a
                // tie, the candidate met first in the dictionary wins. Candidate GPUs absent from
                // _gpus are skipped.
                HardwareOption? closest = null; int minDiff = int.MaxValue;
                foreach (var entry in candidates)
                {
                    var gOpt = _gpus.FirstOrDefault(x=>x.Name==entry.gpu);
                    if (gOpt is null) continue;
                    int diff = Math.Abs(gOpt.Score - targetScore);
                    if (diff < minDiff) { minDiff=diff; closest=gOpt; }
                }
                // Scales the nearest GPU's normal value by the score ratio. For example, an RTX
                // 3050 (46) has no Fortnite row; the nearest is the RTX 2060 (48, value 110), so
                // 110 × 46 / 48 = 105.4, which rounds to 105. Math.Max guards against a zero
                // score.
                if (closest is not null && _benchDb.TryGetValue((closest.Name, gameKey), out var fb))
                    return Clamp((int)Math.Round(fb[1] * ((double)targetScore / Math.Max(1,closest.Score))), 1, 9999);
            }
            // Zero is the signal for GetFpsForQuality to use the formula instead. It comes back
            // only when no candidate GPU could be matched to a score.
            return 0; // no data — use model
        }
 
        /// <summary>
        /// qualIdx indexes _qualMul: 0 Performance ×1.45, 1 Normal ×1.00, 2 Ultra ×0.62. The cast
        /// truncates, so fractions are dropped rather than rounded.
        /// </summary>
        int GetFpsForQuality(string gpuName, string gameKey, int gpuScore, double cpuFactor, double ramFactor, int qualIdx)
        {
            int benchFps = LookupFps(gpuName, gameKey);
            if (benchFps == 0)
            {
                // model-based fallback
                double gpuBase = gpuScore * 1.8;
                double qualMul = _qualMul[qualIdx];
                double gameMod = GameMultiplier(gameKey);
                benchFps = Clamp((int)(gpuBase * gameMod * qualMul * cpuFactor * ramFactor), 1, 9999);
            }
            else
            {
                // For example, the Cyberpunk RTX 3060 row (normal 56) with cf 0.925 and rf 1.0
                // gives Performance 56 × 1.45 × 0.925 = 75.1 → 75, Normal 51.8 → 51, and Ultra
                // 32.1 → 32. Results stay within 1..9999.
                benchFps = Clamp((int)(benchFps * _qualMul[qualIdx] * cpuFactor * ramFactor), 1, 9999);
            }
            return benchFps;
        }
 
        /// <summary>
        /// Used only by the formula path in GetFpsForQuality. Any key not listed here gets 0.80.
        /// </summary>
        double GameMultiplier(string key) => key switch
        {
            "CS2"       => 1.22,
            "Valorant"  => 1.28,
            "Fortnite"  => 1.10,
            "Warzone"   => 0.85,
            "Apex"      => 0.94,
            "Cyberpunk" => 0.52,
            "EldenRing" => 0.60,
            "GTAV"      => 0.75,
            "MSFS"      => 0.42,
            "ForzaH5"   => 0.72,
            _           => 0.80,
        };
 
        /// <summary>
        /// Rebuilds every game estimate from scratch and computes all three quality tiers at once,
        /// so a later quality change needs no new calculation.
        /// </summary>
        void BuildGameEstimates(HardwareOption cpu, HardwareOption gpu, int ramGb, string bottleneck, int score)
        {
            _games.Clear();
            // A bottleneck in either direction trims FPS: ×0.93 when CPU-limited, ×0.95 when
            // GPU-limited, unchanged when balanced.
            double cpuFactor = bottleneck == "CPU Limited" ? 0.93 : bottleneck == "GPU Limited" ? 0.95 : 1.0;
            // RAM tiers: 32 GB or more gives ×1.05, 16 GB gives ×1.00, and anything less gives
            // ×0.88.
            double ramFactor = ramGb >= 32 ? 1.05 : ramGb >= 16 ? 1.00 : 0.88;
            // Clamping to 35..130 keeps the CPU term between 0.35 and 1.30, so a CPU scored above
            // 100 can raise FPS above the table value.
            double cpuScore0 = Clamp(cpu.Score, 35, 130) / 100d;
 
            foreach (var (name, icon, key, cpuW, note) in _gameDefs)
            {
                // mix cpuFactor with cpuW: high cpuW = more CPU dependent
                double cf = (cpuScore0 * cpuW + 1.0 * (1-cpuW)) * cpuFactor;
                double rf = ramFactor;
 
                // All three tiers use the same cf and rf, so they differ only by the quality
                // multiplier.
                int fpsP = GetFpsForQuality(gpu.Name, key, gpu.Score, cf, rf, 0); // Performance (perf mode multiplier)
                int fpsN = GetFpsForQuality(gpu.Name, key, gpu.Score, cf, rf, 1); // Normal
                int fpsU = GetFpsForQuality(gpu.Name, key, gpu.Score, cf, rf, 2); // Ultra
 
                // Each card gets its tooltip text from Notes. The bottleneck is shortened to
                // "Balanced", "CPU" or "GPU".
                _games.Add(new GameProfileEstimate {
                    GameName=name, GameIcon=icon,
                    FpsPerf=fpsP, FpsNormal=fpsN, FpsUltra=fpsU,
                    Bottleneck = bottleneck=="Balanced"?"Balanced":bottleneck=="CPU Limited"?"CPU":"GPU",
                    Notes=note
                });
            }
            // Cards are drawn for the quality selected at the time of the run.
            RenderFpsCards();
        }
 
        // ── render cards based on current quality selection ───────────────────
        void RenderFpsCards()
        {
            // Clearing first stops old cards from stacking up on repeated runs or quality changes.
            // The empty-state panel shows only when there is nothing to draw.
            FpsCardsPanel.Children.Clear();
            FpsEmptyState.Visibility = _games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_games.Count == 0) return;
 
            foreach (var g in _games)
                FpsCardsPanel.Children.Add(BuildFpsCard(g));
        }
 
        // Resolves the active FPS value for the currently chosen quality tier.
        int GetCurrentFps(GameProfileEstimate g) => _currentQuality switch
        {
            QualityMode.Performance => g.FpsPerf,
            QualityMode.Normal      => g.FpsNormal,
            QualityMode.Ultra       => g.FpsUltra,
            _                       => g.FpsNormal
        };
 
        /// <summary>
        /// Builds one card from cached values. The big number, its colour and its label follow
        /// _currentQuality, and the bottom grid shows all three tiers with the active one
        /// highlighted.
        /// </summary>
        UIElement BuildFpsCard(GameProfileEstimate g)
        {
            int cur = GetCurrentFps(g);
            // Colour tiers: 144 FPS and above is green, 60–143 amber, and below 60 red. For
            // example, 75 is amber.
            Color fpsColor = cur >= 144 ? Color.FromRgb(0,230,118) : cur >= 60 ? Color.FromRgb(240,180,48) : Color.FromRgb(226,75,74);
 
            // The border reuses the FPS colour at low alpha (45 of 255), so the card outline hints
            // at the tier without overpowering it.
            var card = new Border {
                Width=200, Margin=new Thickness(0,0,8,8),
                Background=new SolidColorBrush(Color.FromRgb(8,9,10)),
                BorderBrush=new SolidColorBrush(Color.FromArgb(45,fpsColor.R,fpsColor.G,fpsColor.B)),
                BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(13),
                Padding=new Thickness(14,12,14,12), ToolTip=g.Notes,
                Cursor=System.Windows.Input.Cursors.Arrow,
            };
            // Children are added top to bottom: header, large FPS figure, quality label, divider,
            // then the three-tier grid.
            var st = new StackPanel();
 
            // header
            var hdr = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new Thickness(0,0,0,8) };
            // The icon and game name sit side by side; the name wraps inside the card's fixed
            // 200-unit width.
            hdr.Children.Add(new TextBlock { Text=g.GameIcon, FontSize=15, VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(0,0,7,0) });
            hdr.Children.Add(new TextBlock { Text=g.GameName, FontSize=10.5, FontWeight=FontWeights.SemiBold, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(Color.FromRgb(138,138,138)), TextWrapping=TextWrapping.Wrap, VerticalAlignment=VerticalAlignment.Center });
            st.Children.Add(hdr);
 
            // active FPS display
            var fpsRow = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new Thickness(0,0,0,2) };
            // The large number uses the tier colour, and a zero-depth drop shadow in the same
            // colour gives it a glow.
            var fpsNum = new TextBlock { Text=cur.ToString(), FontSize=36, FontWeight=FontWeights.Black, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(fpsColor), VerticalAlignment=VerticalAlignment.Bottom };
            // ShadowDepth 0 centres the shadow under the text, so it shows as a halo rather than
            // an offset shadow.
            fpsNum.Effect = new DropShadowEffect { Color=fpsColor, BlurRadius=10, ShadowDepth=0, Opacity=0.5 };
            // The small " FPS" suffix sits beside the number, aligned to the bottom with a margin
            // so it lines up with the number's baseline.
            fpsRow.Children.Add(fpsNum);
            // The suffix uses the tier colour at alpha 100, so it reads as secondary to the
            // number.
            fpsRow.Children.Add(new TextBlock { Text=" FPS", FontSize=11, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(Color.FromArgb(100,fpsColor.R,fpsColor.G,fpsColor.B)), VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(0,0,0,5) });
            // This row holds the big figure and its suffix as one line in the card.
            st.Children.Add(fpsRow);
 
            // active quality label
            string qualLabel = _currentQuality switch { QualityMode.Performance => "⚡ PERFORMANCE", QualityMode.Normal => "★ NORMAL", QualityMode.Ultra => "◆ ULTRA", _ => "★ NORMAL" };
            // The label's colour matches the active tier at reduced alpha, so label, number and
            // border read as one group.
            st.Children.Add(new TextBlock { Text=qualLabel, FontSize=9, FontWeight=FontWeights.Bold, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(Color.FromArgb(140,fpsColor.R,fpsColor.G,fpsColor.B)), Margin=new Thickness(0,0,0,10) });
 
            // divider
            st.Children.Add(new Border { Height=1, Background=new SolidColorBrush(Color.FromRgb(20,20,20)), Margin=new Thickness(0,0,0,8) });
 
            // three-quality rows
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns=3, Margin=new Thickness(0) };
            (string label, int fps, bool active)[] rows =
            {
                ("PERF",  g.FpsPerf,  _currentQuality == QualityMode.Performance),
                ("NORMAL",g.FpsNormal,_currentQuality == QualityMode.Normal),
                ("ULTRA", g.FpsUltra, _currentQuality == QualityMode.Ultra),
            };
            // Each cell is coloured by its own FPS value, not by the active value. For example,
            // Performance 75 is amber while Ultra 32 is red on the same card.
            foreach (var (lbl, fps, active) in rows)
            {
                // These are the same 144 and 60 thresholds used for the card as a whole.
                Color rc = fps>=144?Color.FromRgb(0,230,118):fps>=60?Color.FromRgb(240,180,48):Color.FromRgb(226,75,74);
                // The active cell gets a tinted fill and a stronger border in its tier colour;
                // inactive cells stay dark grey.
                var cell = new Border {
                    Background=new SolidColorBrush(active?Color.FromArgb(30,rc.R,rc.G,rc.B):Color.FromRgb(10,10,10)),
                    BorderBrush=new SolidColorBrush(active?Color.FromArgb(120,rc.R,rc.G,rc.B):Color.FromRgb(24,24,24)),
                    BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(5),
                    Padding=new Thickness(3,5,3,5), Margin=new Thickness(0,0,3,0),
                };
                // Each cell stacks the tier name above its FPS value, both centred.
                var cs = new StackPanel { HorizontalAlignment=HorizontalAlignment.Center };
                // The tier name is tinted only in the active cell; inactive cells use dark grey.
                cs.Children.Add(new TextBlock { Text=lbl, FontSize=7.5, FontWeight=FontWeights.Bold, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(active?Color.FromArgb(200,rc.R,rc.G,rc.B):Color.FromRgb(48,48,48)), HorizontalAlignment=HorizontalAlignment.Center });
                // Values of zero or below show as "N/A" instead of a number.
                cs.Children.Add(new TextBlock { Text=fps>0?fps.ToString():"N/A", FontSize=10, FontWeight=active?FontWeights.Black:FontWeights.Bold, FontFamily=new FontFamily("Segoe UI"), Foreground=new SolidColorBrush(active?rc:Color.FromRgb(58,58,58)), HorizontalAlignment=HorizontalAlignment.Center });
                // The stacked text becomes the cell's only child.
                cell.Child = cs;
                // UniformGrid with three columns places the cells left to right in PERF, NORMAL,
                // ULTRA order.
                grid.Children.Add(cell);
            }
            // The grid is the last child, so it sits at the bottom of the card.
            st.Children.Add(grid);
            // The whole stack becomes the card's single child.
            card.Child = st;
            // The caller adds the returned card to FpsCardsPanel.
            return card;
        }
 
        // ── load estimates ────────────────────────────────────────────────────
        void SimulateLoad(HardwareOption cpu, HardwareOption gpu, int ramGb, int score)
        {
            // hCpu is the CPU load estimated from the CPU score. Example:
            // CPU 88 gives 82 − 38 × 0.35 = 68.7, which rounds to 69.
            int hCpu = Clamp((int)Math.Round(82 - (cpu.Score-50)*0.35), 28, 96);
            // GPU load falls by 0.22 per point above 50. For example, GPU 62 gives 88 − 2.64 =
            // 85.36 → 85, kept within 35..99.
            int hGpu = Clamp((int)Math.Round(88 - (gpu.Score-50)*0.22), 35, 99);
            // RAM use falls by 0.9 per GB above 8. For example, 16 GB gives 78 − 7.2 = 70.8 → 71,
            // and 64 GB gives 27.6, which clamps up to 30.
            int hRam = Clamp((int)Math.Round(78 - (ramGb-8)*0.9), 30, 92);
            // The normal tier subtracts a fixed amount from each high value and clamps again. CPU
            // 69 becomes 49, GPU 85 becomes 63, and RAM 71 becomes 53.
            int nCpu=Clamp(hCpu-20,18,82), nGpu=Clamp(hGpu-22,22,82), nRam=Clamp(hRam-18,18,78);
            // The chill tier subtracts again from the normal tier. In the same example, CPU 49 →
            // 31, GPU 63 → 43, RAM 53 → 39.
            int cCpu=Clamp(nCpu-18,10,62), cGpu=Clamp(nGpu-20,14,62), cRam=Clamp(nRam-14,12,58);
            HighLoadCpuText.Text=$"CPU: {hCpu}%"; HighLoadGpuText.Text=$"GPU: {hGpu}%"; HighLoadRamText.Text=$"RAM: {hRam}%";
            // Only the high-load note depends on the overall score, with 80 as the cut-off; the
            // other two notes are fixed.
            HighLoadNoteText.Text = score>=80?"Aggressive load — strong FPS headroom expected.":"Heavy load may expose limitations in demanding titles.";
            NormalLoadCpuText.Text=$"CPU: {nCpu}%"; NormalLoadGpuText.Text=$"GPU: {nGpu}%"; NormalLoadRamText.Text=$"RAM: {nRam}%";
            NormalLoadNoteText.Text="Recommended daily gaming profile.";
            ChillLoadCpuText.Text=$"CPU: {cCpu}%"; ChillLoadGpuText.Text=$"GPU: {cGpu}%"; ChillLoadRamText.Text=$"RAM: {cRam}%";
            ChillLoadNoteText.Text="Quieter sessions, cooler thermals.";
        }
 
        // ── scoring helpers ───────────────────────────────────────────────────
        static int GetRamScore(int gb) => gb>=64?100:gb>=32?90:gb>=16?72:gb>=8?45:25;
        /// <summary>
        /// The same ±12 rule as UpdateQuickSummary. A CPU more than 12 points above the GPU reads
        /// as GPU Limited; one more than 12 below reads as CPU Limited.
        /// </summary>
        string GetBottleneck(HardwareOption cpu, HardwareOption gpu)
        { int d=cpu.Score-gpu.Score; return Math.Abs(d)<=12?"Balanced":d>12?"GPU Limited":"CPU Limited"; }
        /// <summary>
        /// Checked top down, so each score matches the first tier it reaches. For example, 66 is
        /// "Balanced Gaming" and 90 is "Elite Gaming".
        /// </summary>
        string GetBuildCategory(int s) => s>=90?"Elite Gaming":s>=75?"Competitive Ready":s>=60?"Balanced Gaming":s>=45?"Casual / Mixed Use":"Entry Level";
        /// <summary>
        /// Order matters: a score of 88 with 16 GB fails the 32 GB condition for "Tournament Grade"
        /// and falls through to "Excellent".
        /// </summary>
        string GetReadiness(int s,int ram) => s>=85&&ram>=32?"Tournament Grade":s>=70&&ram>=16?"Excellent":s>=55?"Good":s>=40?"Playable":"Limited";
        /// <summary>
        /// Matches the exact label strings from GetBottleneck; anything else shows "--".
        /// </summary>
        string GetBottleneckDesc(string b) => b=="Balanced"?"CPU and GPU are well matched. No significant bottleneck detected.":b=="CPU Limited"?"CPU may restrict GPU utilisation in high-FPS or CPU-intensive titles.":b=="GPU Limited"?"GPU is the limiting factor at higher settings and resolutions.":"--";
        /// <summary>
        /// Any label outside the four named ones, including "Entry Level", gets the entry-level
        /// description.
        /// </summary>
        string GetCategoryDesc(string c) => c switch{"Elite Gaming"=>"Top-tier build ready for high-refresh competitive play and 4K AAA.","Competitive Ready"=>"Strong setup for esports and consistent high frame rates.","Balanced Gaming"=>"Good all-rounder for most modern games at medium-high settings.","Casual / Mixed Use"=>"Handles lighter gaming and general use comfortably.",_=>"Entry-level hardware for basic gaming scenarios."};
        /// <summary>
        /// Any readiness outside the four named values, including "Limited", gets the last
        /// description.
        /// </summary>
        string GetReadinessDesc(string r) => r switch{"Tournament Grade"=>"Excellent for maxed competitive performance in any title.","Excellent"=>"Very strong platform for modern games with headroom.","Good"=>"Solid performance with minor compromises in heavy titles.","Playable"=>"Playable — reduced settings recommended for newer games.",_=>"This build may struggle in demanding modern titles."};
 
        /// <summary>
        /// Each check adds its line independently, so several can apply together. For example, 8 GB
        /// with a score of 85 adds both RAM lines.
        /// </summary>
        string BuildWarnings(HardwareOption cpu, HardwareOption gpu, int ram, string bn, int score)
        {
            // The lines are collected first so the all-clear message can be added only when
            // nothing else was.
            var list = new List<string>();
            if(ram<16) list.Add("⚠  8 GB RAM is insufficient for modern games — 16 GB is strongly recommended.");
            if(ram<32&&score>=80) list.Add("ⓘ  Powerful build: 32 GB RAM improves AAA consistency and multitasking.");
            if(bn=="CPU Limited") list.Add("⚠  CPU bottleneck — GPU may be underutilised in high-FPS scenarios.");
            if(bn=="GPU Limited") list.Add("⚠  GPU bottleneck — visual quality and resolution will be constrained.");
            if(gpu.Score<60) list.Add("⚠  This GPU may need reduced settings in recent AAA titles.");
            if(cpu.Score<55) list.Add("⚠  CPU may struggle in simulation-heavy or threaded titles.");
            if(score<45) list.Add("⚠  Overall build is limited for demanding gaming scenarios.");
            // The all-clear line appears only when no check above added a warning.
            if(list.Count==0) list.Add("✓  No critical warnings — this configuration looks healthy.");
            // Joined with the platform line break so each warning shows on its own line in the
            // text block.
            return string.Join(Environment.NewLine, list);
        }
        /// <summary>
        /// Unlike the warnings, this list always has at least two lines: the mode line first and
        /// the background-apps line last.
        /// </summary>
        string BuildRecommendations(HardwareOption cpu, HardwareOption gpu, int ram, string bn, int score)
        {
            // The list starts empty and the mode line is added first, so it always leads.
            var list = new List<string>();
            // The mode line uses the same 80 and 60 score cut-offs as the category colour.
            list.Add(score>=80?"→  Use AlsaNo Competitive mode for best esports responsiveness.":score>=60?"→  Use AlsaNo Balanced mode for best visual/performance ratio.":"→  Use AlsaNo Chill mode and lower in-game settings.");
            // The else-if means at most one RAM recommendation is added: the upgrade to 16 GB
            // takes precedence over the 32 GB suggestion.
            if(ram<16) list.Add("→  Upgrade to 16 GB RAM — biggest single improvement available.");
            else if(ram<32&&score>=80) list.Add("→  Consider 32 GB RAM for streaming and newer AAA titles.");
            // These two checks compare the exact bottleneck strings from GetBottleneck, so at most
            // one of them adds a line.
            if(bn=="CPU Limited") list.Add("→  Lower CPU-heavy settings: view distance, simulation detail.");
            if(bn=="GPU Limited") list.Add("→  Enable upscaling (DLSS/FSR) and reduce shadows, AO, reflections.");
            // Brand tips compare the exact Brand strings; a GPU whose brand is neither "NVIDIA"
            // nor "AMD" gets no brand line.
            if(gpu.Brand=="NVIDIA") list.Add("→  Enable DLSS and NVIDIA Reflex for reduced input lag.");
            if(gpu.Brand=="AMD")    list.Add("→  Enable FSR and AMD Anti-Lag for reduced input lag.");
            // Added unconditionally, so it is always the last recommendation.
            list.Add("→  Close background apps and overlays before gaming for stable frame times.");
            // Joined with the platform line break, like the warnings.
            return string.Join(Environment.NewLine, list);
        }
 
        /// <summary>
        /// Puts every output panel back into its placeholder state. It is used at load and by the
        /// reset button, and it empties _games so quality changes draw nothing until the next run.
        /// </summary>
        void ResetUi()
        {
            // The score and category go back to their waiting text, and the category colour
            // changes from its result colour to a dark green.
            PerformanceScoreText.Text    = "-- / 100";
            PerformanceCategoryText.Text = "Select hardware to simulate";
            PerformanceCategoryText.Foreground = new SolidColorBrush(Color.FromRgb(0x1A,0x3A,0x24));
            // The quick summary texts are reset here as well, since RunSimulation overwrote them.
            SelectedCpuText.Text="CPU: --"; SelectedGpuText.Text="GPU: --"; SelectedRamText.Text="RAM: --";
            BottleneckText.Text="Bottleneck: --"; ReadinessText.Text="Readiness: --";
            WarningsText.Text="No warnings yet."; RecommendationsText.Text="Recommendations will appear here.";
            // The three detail panels go back to "--" with waiting subtitles.
            CpuGpuBalanceText.Text="--"; CpuGpuBalanceSubText.Text="Waiting for simulation";
            BuildCategoryText.Text="--"; BuildCategorySubText.Text="Waiting for simulation";
            ReadinessBigText.Text="--"; ReadinessBigSubText.Text="Waiting for simulation";
            // The load texts and their notes return to placeholders; these are the notes
            // SimulateLoad replaces on each run.
            HighLoadCpuText.Text="CPU: --"; HighLoadGpuText.Text="GPU: --"; HighLoadRamText.Text="RAM: --"; HighLoadNoteText.Text="Maximum gaming load.";
            NormalLoadCpuText.Text="CPU: --"; NormalLoadGpuText.Text="GPU: --"; NormalLoadRamText.Text="RAM: --"; NormalLoadNoteText.Text="Recommended daily gaming.";
            ChillLoadCpuText.Text="CPU: --"; ChillLoadGpuText.Text="GPU: --"; ChillLoadRamText.Text="RAM: --"; ChillLoadNoteText.Text="Quieter, smoother thermals.";
            // The cached estimates, the drawn cards and the empty-state panel are reset together,
            // so the cards panel and _games stay in step.
            _games.Clear(); FpsCardsPanel.Children.Clear(); FpsEmptyState.Visibility=Visibility.Visible;
        }
 
        /// <summary>
        /// Keeps v within mn..mx inclusive. For example, Clamp(120, 0, 100) gives 100 and Clamp(-5,
        /// 0, 100) gives 0.
        /// </summary>
        static int Clamp(int v,int mn,int mx)=>v<mn?mn:v>mx?mx:v;
    }
}
