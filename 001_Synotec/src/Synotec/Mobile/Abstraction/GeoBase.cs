using Synotec.Common;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Synotec.Mobile.Abstraction
{
    /// <summary>
    /// Base for platform GPS capture: one capture runs at a time, and it ends by timeout, by the
    /// update-wait timer, or by reaching the desired accuracy after warmup.
    /// </summary>
    public abstract class GeoBase
    {
        protected Action<GeoPosition> _capturedCallback = null;

        public const int WARMUPSECS = 3; // NOTE: increased from 1 to 3 due to issues with xamarin not always doing warmup.

        protected abstract void StartListening();

        public abstract bool HasMaps { get; }

        public abstract bool HasGPS { get; }

        public GeoPosition LastPosition { get; protected set; }

        public bool IsCapturing { get; protected set; }

        public bool FastAcquisition { get; protected set; }

        public bool IsHeading { get; protected set; }

        private Timer _timeoutTimer;
        
        private Timer _updateWaitTimer;
        
        public bool UpdateBusyWithProgress { get; set; }

        public int DesiredAccuracy { get; protected set; }

        public DateTime StartTime { get; protected set; }

        public void CaptureLocation(Action<GeoPosition> callback, int timeoutSecs = 30, int accuracyInMetres = 5, bool includeHeading = false, bool updateBusyWithProgress = false, bool fastAcquisition = false)
        {
            // cancel any current calls to this function
            RaiseLocationCapturedAndStop();

            // NOTE: We have a scenario where two near simultaneous attempts at capturing GPS can cause issues
            // For example when pressing new sample, but the app is still completing a save of the previous sample
            // Therefore just wait a moment before trying again. 
            var count = 1000; // wait at most 1 secs, otherwise proceed regardless and hope
            // Waits at most 1000 ms in 50 ms steps (20 sleeps) for a previous capture to clear,
            // then carries on even if it has not.
            while (IsCapturing && count > 0)
            {
                count -= 50;
                Thread.Sleep(50);
            }

            if (fastAcquisition)
            {
                 // This change is never reset here, so every later capture on this instance also
                 // waits only 3 seconds after each update.
                 UPDATEWAITSECS = 3;
            }

            _capturedCallback = callback;
            FastAcquisition = fastAcquisition;
            LastPosition = null;
            IsCapturing = true;
            IsHeading = includeHeading;
            UpdateBusyWithProgress = updateBusyWithProgress;
            DesiredAccuracy = accuracyInMetres;
            StartTime = CoreTime.Now;

            try
            {
                if (UpdateBusyWithProgress)
                    AppConfig.DeviceInfo.TryUpdateBusyMessage("\n\n" + AppStrings.Current.GPSSearching);
                
                // ensure we are cancelled before proceeding...
                StopListening();

                // For example, the default of 30 seconds gives a 30000 ms timer; the capture then
                // ends with whatever position is held.
                _timeoutTimer = new Timer(timeoutSecs * 1000);
                _timeoutTimer.Elapsed += TimeoutTimer_Elapsed;
                _timeoutTimer.Start();
                // StartListening comes last so that the timers and state are ready before the
                // first platform callback can arrive.
                DesiredAccuracy = accuracyInMetres;
                StartListening();
            }
            catch (Exception ex)
            {
                // On failure the callback still runs, with a null position, so the caller is never
                // left waiting.
                LastPosition = null;
                AppConfig.Logger.Debug("GPS not available: " + ex.Message);
                RaiseLocationCapturedAndStop();
            }
        }

        public int UPDATEWAITSECS = 5;

        public void OnLocationChanged(GeoPosition position)
        {
            // Called from the plaform implementation when the location chanages 
            // as a result of request to listen for location changes
            if (!IsCapturing)
            {
                StopListening();
                return;
            }

            // During the first WARMUPSECS seconds every update replaces the stored position, even
            // a less accurate one.
            var isWarmup = CoreTime.Now < StartTime.AddSeconds(WARMUPSECS);

            // store the position IF it is the first update or
            // if warming up, take best position 
            // if no longer warming up, the position will only be updated
            // if the accuracy is better than the last position.
            if (LastPosition == null || LastPosition.Accuracy > position.Accuracy
                || isWarmup)
            {
                SetLastPosition(position);
            }

            // We have two types of update here: 
            // (1) If the desired accuracy has NOT been reached - we keep waiting forever
            //     until we get an update with desired accuracy, or the timeout occurs
            // (2) Once the desired accuracy has been reached, we only wait UPDATEWAITSECS=5 seconds more
            if (_updateWaitTimer == null)
            {
                // The first update starts a wait of UPDATEWAITSECS seconds; each later update
                // restarts it, so the capture ends once updates stop for that long.
                _updateWaitTimer = new Timer(UPDATEWAITSECS * 1000);
                _updateWaitTimer.Elapsed += TimeoutTimer_Elapsed;
                _updateWaitTimer.Start();
            }
            else
            {
                _updateWaitTimer?.Stop();
                _updateWaitTimer?.Start();
            }

            // Stop listening if the required accuracy has been reached
            // only after the warmup period though 
            if (isWarmup) return;

            // When a heading is wanted, only OnHeadingChanged or a timer can end the capture.
            if (LastPosition.Accuracy > DesiredAccuracy || IsHeading)
                return;

            RaiseLocationCapturedAndStop();
        }

        public void OnHeadingChanged(double headingTN)
        {
            // Called from the plaform implementation when the heading chanages 
            // as a result of request to listen for heading changes

            if (!IsCapturing)
            {
                StopListening();
                return;
            }

            // should be only if location has been supplied first (ie not NULL)
            if (LastPosition == null)
                return;

            // set the heading
            LastPosition.Heading = headingTN;

            if (CoreTime.Now < StartTime.AddSeconds(WARMUPSECS)) 
                return;

            if (LastPosition.Accuracy > DesiredAccuracy)
                return;

            RaiseLocationCapturedAndStop();
        }

        public void SetLastPosition(GeoPosition p0)
        {
            // A non-null LastPosition is always created here, even when p0 is null.
            if (LastPosition == null)
                LastPosition = new GeoPosition();

            if (p0 == null)
                return;

            LastPosition.Latitude = p0.Latitude;
            LastPosition.Longitude = p0.Longitude;
            // The stored accuracy is rounded, so later accuracy comparisons use the rounded value.
            LastPosition.Accuracy = SetAccuracy(p0.Accuracy);
            LastPosition.Altitude = p0.Altitude;
            LastPosition.Timestamp = CoreTime.UtcNow;

            if (UpdateBusyWithProgress)
            {
                // Update the GPS accuracy if required
                var coords = new GeoPosition { Latitude = p0.Latitude, Longitude = p0.Longitude, Accuracy = SetAccuracy(p0.Accuracy) };
                var text = "\n\n" + coords.GetDisplayText(false, AppConfig.Provider.MeasurementType, false);
                AppConfig.DeviceInfo.TryUpdateBusyMessage(text);
            }
        }

        double SetAccuracy(double accuracy)
        {
            // Values of 5 and above are rounded to whole metres, e.g. 7.6 becomes 8; values below
            // 5 keep 4 decimals, e.g. 3.14159 becomes 3.1416.
            if (accuracy >= 5)
                return Math.Round(accuracy);
            else
                return Math.Round(accuracy, 4);
        }

        /// <summary>
        /// Both timers use this handler, so a timeout and an update wait end the capture in the
        /// same way.
        /// </summary>
        void TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // raise the callback and current position (if there is one) 
            // regardless of desired accuracy has been reached 
            RaiseLocationCapturedAndStop();
        }

        public virtual void StopListening()
        {
            // Each handler is detached and the timer set to null, so OnLocationChanged builds a
            // new update-wait timer on the next capture.
            if (_updateWaitTimer != null)
            {
                _updateWaitTimer.Stop();
                _updateWaitTimer.Elapsed -= TimeoutTimer_Elapsed;
                _updateWaitTimer = null;
            }

            if (_timeoutTimer != null)
            {
                _timeoutTimer.Stop();
                _timeoutTimer.Elapsed -= TimeoutTimer_Elapsed;
                _timeoutTimer = null;
            }
        }

        public void RaiseLocationCapturedAndStop()
        {
            if (IsCapturing)
            {
                // The capture is recorded only while capturing, so repeated calls record it once.
                AppConfig.Recorder?.RecordGeoCapture(new GeoCaptureInfo(LastPosition));
            }

            // Always call the platform implementation to stop (regardless of 
            // whether we are capturing or not)
            try
            {
                StopListening();

                if (_capturedCallback != null)
                {
                    // The position and callback are copied before the fields are cleared, and a
                    // new capture started from inside the callback cannot overwrite them.
                    var localLastPosition = LastPosition; // save locally, as callback may re-immediately capture
                    var localCallback = _capturedCallback; // save locally, as callback may re-immediately trigger capture

                    // If there is no current view or worker, the callback is dropped without
                    // running.
                    AppConfig.Navigation?.CurrentVView?.InputWorker?.Queue(() =>
                    {
                        try
                        {
                            localCallback?.Invoke(localLastPosition);
                        }
                        catch { }
                    }, false); // Must not be onUiThread as that can lock and not awaken
                }
            }
            catch {}

            // raise the callback and current position (if there is one)
            _capturedCallback = null;

            // These flags are cleared last, after the callback is queued, which ends the wait
            // loops in CaptureLocation and WaitForCapture.
            IsCapturing = false;
            IsHeading = false;
        }

        public virtual void OnAppExit()
        {
            RaiseLocationCapturedAndStop();
        }

        public void WaitForCapture()
        {
            // If not capturing then return immediately
            if (!IsCapturing) return;

            // Blocks the calling thread for up to 10000 ms, in 100 ms steps, until the capture
            // ends.
            var presenter = AppConfig.Navigation.CurrentPresenter;
            try
            {
                presenter?.SetBusy(true, AppStrings.Current.CapturingGPS, false, false, 9876);

                // Wait for capturing to stop or timeout after 10 sec
                var count = 10000;
                while (IsCapturing && count > 0)
                {
                    count -= 100;
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // The presenter is looked up again because navigation may have changed during the
                // wait; the same id 9876 is passed to clear the busy state that was set above.
                presenter = AppConfig.Navigation.CurrentPresenter;
                presenter?.SetBusy(false, null, false, false, 9876);
            }
        }

        public abstract GeoPosition GetGpsDataFromImage(string filePath);

        public abstract void Geocode(IContext context, string addressText, Action<List<GeoPosition>> callback);

        public abstract void ReverseGeocode(IContext context, GeoPosition pos, Action<GeoAddress> callback);
    }
}
