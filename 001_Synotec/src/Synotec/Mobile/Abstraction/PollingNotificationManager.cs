/*
 * Polls the web service for notifications on a timer whose interval backs off while nothing new
 * arrives and returns to the minimum when something does. Each tick records the server's
 * last-checked time, prunes the user's notice log to 24 hours, and adds unseen notifications by
 * key. It then saves the user and shows each new notification on the device. An interlocked flag
 * keeps timer ticks from running checks in parallel.
 */
using Synotec.Common;
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Abstraction;

public class PollingNotificationManager
{
    private int _minPollInterval;
    private const int MAX_POLLING_INTERVAL_MS = 640_000;
    private System.Timers.Timer _notificationTimer;
    private int _checking;

    /// <summary>
    /// The default minimum interval is 15 seconds.
    /// </summary>
    public PollingNotificationManager() : this(15_000) { }
    public PollingNotificationManager(int minPoll)
    {
        _minPollInterval = minPoll;
        _notificationTimer = new System.Timers.Timer();
        _notificationTimer.Elapsed += HandleTimeElapsed;
    }

    public void RestartPolling()
    {
        try
        {
            // Assigning the interval restarts the timer's countdown, so the next check is a full
            // minimum period away. If this fails, the timer is switched off and polling stops
            // until RestartPolling is called again.
            _notificationTimer.Interval = _minPollInterval;
            _notificationTimer.Enabled = true;
        }
        catch (Exception e)
        {
            AppConfig.Logger.Error(e, null, false, "RestartPolling");
            _notificationTimer.Enabled = false;
        }
    }

    public void StopPolling()
    {
        _notificationTimer?.Stop();
    }

    private void HandleTimeElapsed(Object sender, System.Timers.ElapsedEventArgs e)
    {
        // A tick that arrives while an earlier check is still running is skipped.
        if (System.Threading.Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return;
        var notificationFound = false;
        try
        {
            notificationFound = CheckNotifications();
        }
        catch (Exception ex)
        {
            AppConfig.Logger.Error(ex, null, false, "HandleTimeElapsed");
        }
        finally
        {
            if (_notificationTimer != null)
            {
                if (notificationFound)
                {
                    RestartPolling();
                }
                else if (_notificationTimer.Interval <= MAX_POLLING_INTERVAL_MS)
                {
                    _notificationTimer.Interval *= 2;
                }
            }
            // The flag is cleared in finally, so a failed check never blocks later ticks.
            System.Threading.Interlocked.Exchange(ref _checking, 0);
        }
    }

    private bool CheckNotifications()
    {
        NotificationTxResponse notificationResponse = WebServiceCaller.GetNotifications();

        if (notificationResponse?.Notifications == null) return false;

        // Match whatever is in the database
        if (notificationResponse.LastChecked.Kind == DateTimeKind.Local)
        {
            AppConfig.User.LastNoticeCheck = notificationResponse.LastChecked.ToUniversalTime();
        }
        else
        {
            AppConfig.User.LastNoticeCheck = DateTime.SpecifyKind(notificationResponse.LastChecked, DateTimeKind.Utc);
        }

        // Clean out log of anything over 24 hours old
        if (AppConfig.User.NoticeLog == null)
        {
            AppConfig.User.NoticeLog = new List<PushMessageDto>();
        }
        else 
        { 
            AppConfig.User.NoticeLog.RemoveAll(n => n.Received < Synotec.Common.CoreTime.UtcNow.AddDays(-1));
        }

        bool notificationFound = false;

        // Append new notifications

        foreach (var notification in notificationResponse.Notifications)
        {
            // Notifications already in the log with the same GetKey are skipped, so each one is
            // shown once within the 24-hour window. The user record is saved after each addition.
            if (!AppConfig.User.NoticeLog.Any(n => n.GetKey() == notification.GetKey()))
            {
                notificationFound = true;
                notification.Received = Synotec.Common.CoreTime.UtcNow;
                AppConfig.User.NoticeLog.Add(notification);
                AppConfig.User.Upsert();

                AppConfig.DeviceInfo.ShowNotification(notification.Title, notification.Body, url: null);

            }
        }

        return notificationFound;
    }
}
