// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.Gms.Common.Apis
{
    /// <summary>
    /// A connection to Google Play services. Play services are present: Connect succeeds, on the main thread, and
    /// then tells the connection callbacks (OnConnected).
    /// </summary>
    public class GoogleApiClient : Java.Lang.Object
    {
        readonly List<IConnectionCallbacks> callbacks;
        bool connecting;

        GoogleApiClient(List<IConnectionCallbacks> callbacks)
        {
            this.callbacks = callbacks;
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (IsConnected || connecting)
                return;
            connecting = true;
            MainThread.Post(() =>
            {
                if (!connecting)
                    return;
                connecting = false;
                IsConnected = true;
                foreach (var cb in callbacks.ToArray())
                    cb.OnConnected(null);
            });
        }

        public void Disconnect()
        {
            connecting = false;
            IsConnected = false;
        }

        /// <summary>Builds a GoogleApiClient.</summary>
        public class Builder : Java.Lang.Object
        {
            readonly List<IConnectionCallbacks> callbacks = new List<IConnectionCallbacks>();

            public Builder(Context context)
            {
            }

            public Builder AddApi(Api api)
            {
                return this;
            }

            public Builder AddConnectionCallbacks(IConnectionCallbacks listener)
            {
                if (listener != null)
                    callbacks.Add(listener);
                return this;
            }

            /// <summary>Connecting never fails here, so the listener is not kept.</summary>
            public Builder AddOnConnectionFailedListener(IOnConnectionFailedListener listener)
            {
                return this;
            }

            public GoogleApiClient Build()
            {
                return new GoogleApiClient(new List<IConnectionCallbacks>(callbacks));
            }
        }

        public interface IConnectionCallbacks : IJavaObject
        {
            void OnConnected(Bundle connectionHint);

            void OnConnectionSuspended(int cause);
        }

        public interface IOnConnectionFailedListener : IJavaObject
        {
            void OnConnectionFailed(ConnectionResult result);
        }
    }
}
