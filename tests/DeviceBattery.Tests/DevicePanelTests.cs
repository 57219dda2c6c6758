/*
 * Checks DevicePanel by building DeviceState values by hand and reading the controls the panel
 * creates from them. Each test first makes a fresh settings folder, so values set through
 * AppSettings.Current, such as the stored position, stay within one test. Find walks the control
 * tree to collect cards and buttons, and HideButton picks the visible hide button out of a card.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace DeviceBattery.Tests
{
    public class DevicePanelTests
    {
        [Fact]
        public void SnapshotDevicesBecomeCardsWithTheirPercents()
        {
            TestSupport.NewSettingsFolder();
            BatterySnapshot source = new BatterySnapshot();
            source.Devices.Add(Device("m", "鼠标 A", 80));
            source.Devices.Add(Device("k", "键盘 B", 35));
            DeviceState unsupported = Device("u", "有线键盘", null);
            unsupported.BatterySupported = false;
            source.Devices.Add(unsupported);
            using (DevicePanel panel = new DevicePanel())
            {
                // As TrayApp passes it: the unsupported device is left out and counted as hidden.
                panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(source));
                List<string> texts = new List<string>();
                foreach (DeviceCard card in Find<DeviceCard>(panel)) texts.Add(card.Text);
                // Cards keep the source order and read as name and percent; the unsupported device
                // gets no card.
                Assert.Equal(new[] { "鼠标 A 80%", "键盘 B 35%" }, texts);
            }
        }

        [Fact]
        public void EmbeddedViewClosesOnce()
        {
            TestSupport.NewSettingsFolder();
            using (DevicePanel panel = new DevicePanel())
            {
                panel.ShowNearCursor();
                // Closed from the panel (its back action, or before another view opens).
                int closed = 0;
                Form view = new Form();
                // The handler calls CloseEmbeddedView again from inside the close. Together with
                // the two direct calls below, the view must still close once and be disposed.
                view.FormClosed += delegate { closed++; panel.CloseEmbeddedView(); };
                panel.ShowEmbeddedView("诊断", view);
                Assert.True(panel.EmbeddedViewActive);
                panel.CloseEmbeddedView();
                panel.CloseEmbeddedView();
                Assert.Equal(1, closed);
                Assert.True(view.IsDisposed);
                Assert.False(panel.EmbeddedViewActive);

                // Closed by the view itself (its own close button).
                int ownClosed = 0;
                Form own = new Form();
                own.FormClosed += delegate { ownClosed++; panel.CloseEmbeddedView(); };
                panel.ShowEmbeddedView("历史", own);
                // Closing the form itself, not through the panel, must also leave the panel with
                // no active view.
                own.Close();
                Assert.Equal(1, ownClosed);
                Assert.False(panel.EmbeddedViewActive);
                panel.HidePanel();
            }
        }

        [Fact]
        public void HideActionOnlyOnForceShownDevices()
        {
            TestSupport.NewSettingsFolder();
            BatterySnapshot source = new BatterySnapshot();
            source.Devices.Add(Device("m", "鼠标 A", 80));
            DeviceState forced = Device("k", "有线键盘", null);
            forced.Status = DeviceStatus.Unsupported;
            forced.ForceVisible = true;
            source.Devices.Add(forced);
            using (DevicePanel panel = new DevicePanel())
            {
                string hidden = null;
                panel.HideDeviceRequested += delegate(string id) { hidden = id; };
                panel.SetSnapshot(DeviceVisibility.ConnectedSnapshot(source));
                // The panel is shown before the search because a WinForms control reports Visible
                // as false while its parent is hidden, and HideButton only takes visible buttons.
                panel.ShowNearCursor();
                List<DeviceCard> cards = Find<DeviceCard>(panel);
                Assert.Equal(2, cards.Count);
                // Cards follow the source order, so card 0 is the mouse and card 1 is the forced
                // keyboard.
                Assert.Null(HideButton(cards[0]));
                Button hide = HideButton(cards[1]);
                Assert.NotNull(hide);
                hide.PerformClick();
                Assert.Equal("k", hidden);
                panel.HidePanel();
            }
        }

        [Fact]
        public void StoredPositionIsUsedUnlessItIsOffEveryScreen()
        {
            TestSupport.NewSettingsFolder();
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            using (DevicePanel panel = new DevicePanel())
            {
                // With no stored position yet, this location is the one near the cursor, kept for
                // the last check. The test assumes the cursor does not move in between.
                panel.ShowNearCursor();
                Point nearCursor = panel.Location;
                panel.HidePanel();

                // A point 20 and 30 pixels inside the primary working area must be used exactly as
                // stored.
                AppSettings.Current.PanelPositionSaved = true;
                AppSettings.Current.PanelX = area.Left + 20;
                AppSettings.Current.PanelY = area.Top + 30;
                panel.ShowNearCursor();
                Assert.Equal(new Point(area.Left + 20, area.Top + 30), panel.Location);
                panel.HidePanel();

                // Off every screen, the place near the cursor is used, as with no stored position.
                AppSettings.Current.PanelX = -40000;
                AppSettings.Current.PanelY = -40000;
                panel.ShowNearCursor();
                Assert.Equal(nearCursor, panel.Location);
                panel.HidePanel();
            }
        }

        /// <summary>
        /// Builds a connected, online device whose last reading is percent; a null percent leaves
        /// it without a level.
        /// </summary>
        static DeviceState Device(string id, string name, int? percent)
        {
            DeviceState device = new DeviceState { Id = id, DisplayName = name, Connected = true, Status = DeviceStatus.Online };
            device.LastReading.Percent = percent;
            return device;
        }

        static Button HideButton(DeviceCard card)
        {
            foreach (Button button in Find<Button>(card))
            {
                if (button.Text == "隐藏" && button.Visible) return button;
            }
            return null;
        }

        /// <summary>
        /// Depth first, each control before its children, so a T nested inside another T is found
        /// too.
        /// </summary>
        static List<T> Find<T>(Control parent) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control child in parent.Controls)
            {
                T match = child as T;
                if (match != null) found.Add(match);
                found.AddRange(Find<T>(child));
            }
            return found;
        }
    }
}
