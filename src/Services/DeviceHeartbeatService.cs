using System;
using System.Linq;
using System.Threading;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Services
{
    /// <summary>
    /// Checks at intervals that this device is still bound to the logged-in account; when it is
    /// no longer in the device list, logs out and raises Blocked once.
    /// </summary>
    public class DeviceHeartbeatService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
        private Timer _timer;
        private int _beating;
        private bool _blockedRaised;

        public event EventHandler Blocked;

        public void Start()
        {
            if (_timer != null) return;
            _timer = new Timer(_ => Beat(), null, Interval, Interval);
        }

        private async void Beat()
        {
            if (Interlocked.Exchange(ref _beating, 1) == 1) return;
            try
            {
                var license = AppServices.License;
                if (_blockedRaised || license == null || !license.Current.IsAuthenticated) return;
                var devices = await license.GetDevicesAsync().ConfigureAwait(false);
                if (devices.Any(d => d.Current)) return;
                _blockedRaised = true;
                Logger.Warn("当前设备已不在账号的设备列表中");
                // Logging out clears the local session, so the next repair is refused.
                await license.LogoutAsync().ConfigureAwait(false);
                Blocked?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.Warn("设备心跳失败: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _beating, 0);
            }
        }
    }
}
