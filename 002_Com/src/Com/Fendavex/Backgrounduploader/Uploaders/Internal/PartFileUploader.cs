/*
 * Wraps a Java uploader that is built from a test-environment flag, a directory, a URL and a
 * Consumer callback. It exposes the uploader's pending upload count field and its posting, Stop
 * and uploadAll methods to managed code. Calls from managed code marshal arguments into a stack
 * array and invoke the Java member named in the shared static member table. Java-to-managed calls
 * enter through the static n_ methods, whose delegates are created once and cached.
 */
using System;
using Android.Runtime;
using Java.Interop;
using Java.Util.Functions;

namespace Com.Fendavex.Backgrounduploader.Uploaders.Internal
{
    [Register("com/fendavex/backgrounduploader/uploaders/internal/PartFileUploader", DoNotGenerateAcw = true)]
    public class PartFileUploader : Java.Lang.Object
    {
        /// <summary>
        /// Every field, constructor and method lookup below goes through this table by JNI name and
        /// signature.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("com/fendavex/backgrounduploader/uploaders/internal/PartFileUploader", typeof(PartFileUploader));

        /// <summary>
        /// Filled lazily by the matching Get...Handler and reused after the first call.
        /// </summary>
        static Delegate cb_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_;
        static Delegate cb_Stop;
        static Delegate cb_uploadAll;

        [Register("PendingUploadCount")]
        public int PendingUploadCount
        {
            get
            {
                // Read straight from the Java int field each time, so it reflects the Java
                // object's current value. The setter also writes the field directly.
                return _members.InstanceFields.GetInt32Value("PendingUploadCount.I", this);
            }
            set
            {
                _members.InstanceFields.SetValue("PendingUploadCount.I", this, value);
            }
        }

        internal static IntPtr class_ref
        {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public override JniPeerMembers JniPeerMembers
        {
            get { return _members; }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override Type ThresholdType
        {
            get { return _members.ManagedPeerType; }
        }

        protected PartFileUploader(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "(ZLjava/lang/String;Ljava/lang/String;Ljava/util/function/Consumer;)V", "")]
        public unsafe PartFileUploader(bool isTestEnvironment, string directory, string url, IConsumer onPartUploaded) : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // When the Java peer already exists, the constructor leaves it alone rather than
            // creating a second Java object.
            if (Handle != IntPtr.Zero)
                return;

            IntPtr native_directory = JNIEnv.NewString(directory);
            IntPtr native_url = JNIEnv.NewString(url);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[4];
                // The bool goes to Java as a JNI boolean, matching the Z at the start of the
                // constructor signature.
                __args[0] = new JniArgumentValue(isTestEnvironment);
                __args[1] = new JniArgumentValue(native_directory);
                __args[2] = new JniArgumentValue(native_url);
                // The callback is cast through object to Java.Lang.Object to get its handle, so a
                // non-null callback whose type does not derive from Java.Lang.Object throws
                // InvalidCastException here. A null callback is passed to Java as a null
                // reference.
                __args[3] = new JniArgumentValue(onPartUploaded == null ? IntPtr.Zero : ((Java.Lang.Object)(object)onPartUploaded).Handle);

                JniObjectReference __r = _members.InstanceMethods.StartCreateInstance("(ZLjava/lang/String;Ljava/lang/String;Ljava/util/function/Consumer;)V", GetType(), __args);
                SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);

                _members.InstanceMethods.FinishCreateInstance("(ZLjava/lang/String;Ljava/lang/String;Ljava/util/function/Consumer;)V", this, __args);
            }
            finally
            {
                // Deletes the two temporary strings even if construction fails, and keeps the
                // callback wrapper reachable until Java has received its handle.
                JNIEnv.DeleteLocalRef(native_directory);
                JNIEnv.DeleteLocalRef(native_url);
                GC.KeepAlive(onPartUploaded);
            }
        }

        static Delegate GetPostBeeceptor_Ljava_lang_String_Ljava_lang_String_Handler()
        {
            if (cb_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_ == null)
                cb_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLL_V(n_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_));
            return cb_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_;
        }

        static void n_PostBeeceptor_Ljava_lang_String_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_beeUrl, IntPtr native_message)
        {
            var __this = Java.Lang.Object.GetObject<PartFileUploader>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            // Both strings are copied out of Java without taking ownership of their references.
            string beeUrl = JNIEnv.GetString(native_beeUrl, JniHandleOwnership.DoNotTransfer);
            string message = JNIEnv.GetString(native_message, JniHandleOwnership.DoNotTransfer);
            __this.PostBeeceptor(beeUrl, message);
        }

        [Register("PostBeeceptor", "(Ljava/lang/String;Ljava/lang/String;)V", "GetPostBeeceptor_Ljava_lang_String_Ljava_lang_String_Handler")]
        public virtual unsafe void PostBeeceptor(string beeUrl, string message)
        {
            // No object arguments are passed here, so unlike the constructor this call needs no
            // KeepAlive, only deletion of the two local strings.
            IntPtr native_beeUrl = JNIEnv.NewString(beeUrl);
            IntPtr native_message = JNIEnv.NewString(message);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[2];
                __args[0] = new JniArgumentValue(native_beeUrl);
                __args[1] = new JniArgumentValue(native_message);
                _members.InstanceMethods.InvokeVirtualVoidMethod("PostBeeceptor.(Ljava/lang/String;Ljava/lang/String;)V", this, __args);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_beeUrl);
                JNIEnv.DeleteLocalRef(native_message);
            }
        }

        static Delegate GetStopHandler()
        {
            if (cb_Stop == null)
                cb_Stop = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_V(n_Stop));
            return cb_Stop;
        }

        /// <summary>
        /// Entry point when Java calls Stop. It looks up the managed peer for the Java this and
        /// calls the virtual method, so a managed override runs.
        /// </summary>
        static void n_Stop(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<PartFileUploader>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            __this.Stop();
        }

        [Register("Stop", "()V", "GetStopHandler")]
        public virtual unsafe void Stop()
        {
            // A null argument pointer is passed because the Java method takes no parameters.
            _members.InstanceMethods.InvokeVirtualVoidMethod("Stop.()V", this, null);
        }

        static Delegate GetUploadAllHandler()
        {
            if (cb_uploadAll == null)
                cb_uploadAll = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_Z(n_UploadAll));
            return cb_uploadAll;
        }

        /// <summary>
        /// Returns the managed result straight to Java as the JNI boolean of the ()Z signature.
        /// </summary>
        static bool n_UploadAll(IntPtr jnienv, IntPtr native__this)
        {
            var __this = Java.Lang.Object.GetObject<PartFileUploader>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.UploadAll();
        }

        [Register("uploadAll", "()Z", "GetUploadAllHandler")]
        public virtual unsafe bool UploadAll()
        {
            return _members.InstanceMethods.InvokeVirtualBooleanMethod("uploadAll.()Z", this, null);
        }
    }
}
