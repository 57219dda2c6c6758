using System;
using System.Windows.Forms;

namespace DeviceBattery
{
    // 隐藏的窗口句柄（Form），专门用来收 WM_DEVICECHANGE 广播
    internal sealed class HiddenHost : Form
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        public event EventHandler DeviceChanged;

        public HiddenHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Placed far off-screen at 1x1 so the forced Show never becomes visible.
            Bounds = new System.Drawing.Rectangle(-32000, -32000, 1, 1);
            // 必须"显示过"后 Handle 才创建，才能收到广播
            Opacity = 0.01;
            // Showing creates the window handle; without it no device-change broadcast arrives.
            base.Show();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                int wp = m.WParam.ToInt32();
                // 插拔 + 设备树刷新
                if (wp == DBT_DEVNODES_CHANGED || wp == DBT_DEVICEARRIVAL || wp == DBT_DEVICEREMOVECOMPLETE)
                {
                    EventHandler handler = DeviceChanged;
                    if (handler != null)
                    {
                        // Handler exceptions are logged rather than thrown so message processing
                        // continues.
                        try { handler(this, EventArgs.Empty); }
                        catch (Exception ex) { Log.Error("设备变化事件异常：" + ex.Message); }
                    }
                }
            }
            // Every message, including WM_DEVICECHANGE, still reaches the default handling.
            base.WndProc(ref m);
        }

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW —— 任何情况下都不进任务栏/Alt-Tab
                return cp;
            }
        }
    }
}
