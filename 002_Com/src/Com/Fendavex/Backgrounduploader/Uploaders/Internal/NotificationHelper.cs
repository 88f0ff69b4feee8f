/*
 * Wraps a Java notification helper so managed code can create it, read or set its notification id
 * field, and call its cancel and show-or-update methods. Managed-to-Java calls marshal arguments
 * into a stack array and look up the Java member by name and signature in the shared static member
 * table. Temporary string references are released afterwards. Java-to-managed calls come in
 * through the static n_ methods, reached via the lazily cached delegates that the Register
 * attributes point at. These rebuild managed objects from handles and dispatch to the virtual
 * methods, so managed subclasses can override them.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Fendavex.Backgrounduploader.Uploaders.Internal
{
    [Register("com/fendavex/backgrounduploader/uploaders/internal/NotificationHelper", DoNotGenerateAcw = true)]
    public class NotificationHelper : Java.Lang.Object
    {
        /// <summary>
        /// Shared member table for the Java class. Every field access, constructor and method call
        /// below resolves through it by JNI name and signature, so those strings must match the
        /// Java class exactly.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("com/fendavex/backgrounduploader/uploaders/internal/NotificationHelper", typeof(NotificationHelper));

        /// <summary>
        /// Cached delegates for the Java-to-managed path. Each stays null until its Get...Handler
        /// first runs, and is reused after that.
        /// </summary>
        static Delegate cb_cancelNotification_Landroid_content_Context_;
        static Delegate cb_showOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_;

        [Register("NOTIFICATION_ID")]
        public int NotificationId
        {
            get
            {
                // Reads the Java int field on every access, so the value is never cached on the
                // managed side. The ".I" suffix is the JNI type code for int.
                return _members.InstanceFields.GetInt32Value("NOTIFICATION_ID.I", this);
            }
            set
            {
                _members.InstanceFields.SetValue("NOTIFICATION_ID.I", this, value);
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

        protected NotificationHelper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "(Landroid/content/Context;Ljava/lang/String;)V", "")]
        public unsafe NotificationHelper(Android.Content.Context context, string appCode) : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // A nonzero handle at this point means the Java side already exists, so creating
            // another instance is skipped.
            if (Handle != IntPtr.Zero)
                return;

            IntPtr native_appCode = JNIEnv.NewString(appCode);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[2];
                // A null context is passed to Java as a null reference rather than throwing here.
                __args[0] = new JniArgumentValue(context == null ? IntPtr.Zero : ((Java.Lang.Object)context).Handle);
                __args[1] = new JniArgumentValue(native_appCode);

                // Passing GetType() rather than this class lets a managed subclass be instantiated
                // through its own Java type. SetHandle then takes ownership of the returned local
                // reference before FinishCreateInstance completes construction.
                JniObjectReference __r = _members.InstanceMethods.StartCreateInstance("(Landroid/content/Context;Ljava/lang/String;)V", GetType(), __args);
                SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);

                _members.InstanceMethods.FinishCreateInstance("(Landroid/content/Context;Ljava/lang/String;)V", this, __args);
            }
            finally
            {
                // The Java string is a temporary local reference and is freed whether or not
                // construction throws. KeepAlive stops the context wrapper from being collected,
                // and its handle invalidated, before the call returns.
                JNIEnv.DeleteLocalRef(native_appCode);
                GC.KeepAlive(context);
            }
        }

        /// <summary>
        /// Named by the Register attribute on CancelNotification. Builds the marshalling delegate
        /// once and returns the cached one afterwards.
        /// </summary>
        static Delegate GetCancelNotification_Landroid_content_Context_Handler()
        {
            if (cb_cancelNotification_Landroid_content_Context_ == null)
                cb_cancelNotification_Landroid_content_Context_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_V(n_CancelNotification_Landroid_content_Context_));
            return cb_cancelNotification_Landroid_content_Context_;
        }

        static void n_CancelNotification_Landroid_content_Context_(IntPtr jnienv, IntPtr native__this, IntPtr native_context)
        {
            // Handles arrive without ownership, so the wrappers borrow them and Java keeps
            // responsibility for the references.
            var __this = Java.Lang.Object.GetObject<NotificationHelper>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var context = Java.Lang.Object.GetObject<Android.Content.Context>(native_context, JniHandleOwnership.DoNotTransfer);
            __this.CancelNotification(context);
        }

        [Register("cancelNotification", "(Landroid/content/Context;)V", "GetCancelNotification_Landroid_content_Context_Handler")]
        public virtual unsafe void CancelNotification(Android.Content.Context context)
        {
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(context == null ? IntPtr.Zero : ((Java.Lang.Object)context).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod("cancelNotification.(Landroid/content/Context;)V", this, __args);
            }
            finally
            {
                GC.KeepAlive(context);
            }
        }

        static Delegate GetShowOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_Handler()
        {
            if (cb_showOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_ == null)
                cb_showOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPLILL_L(n_ShowOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_));
            return cb_showOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_;
        }

        static IntPtr n_ShowOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_context, int iconId, IntPtr native_title, IntPtr native_message)
        {
            var __this = Java.Lang.Object.GetObject<NotificationHelper>(jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var context = Java.Lang.Object.GetObject<Android.Content.Context>(native_context, JniHandleOwnership.DoNotTransfer);
            string title = JNIEnv.GetString(native_title, JniHandleOwnership.DoNotTransfer);
            string message = JNIEnv.GetString(native_message, JniHandleOwnership.DoNotTransfer);
            // The managed result is turned back into a new local JNI reference so Java receives a
            // usable Notification.
            return JNIEnv.ToLocalJniHandle(__this.ShowOrUpdateNotification(context, iconId, title, message));
        }

        [Register("showOrUpdateNotification", "(Landroid/content/Context;ILjava/lang/String;Ljava/lang/String;)Landroid/app/Notification;", "GetShowOrUpdateNotification_Landroid_content_Context_ILjava_lang_String_Ljava_lang_String_Handler")]
        public virtual unsafe Android.App.Notification ShowOrUpdateNotification(Android.Content.Context context, int iconId, string title, string message)
        {
            // Both strings become local Java references that must be deleted in the finally block
            // below.
            IntPtr native_title = JNIEnv.NewString(title);
            IntPtr native_message = JNIEnv.NewString(message);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[4];
                __args[0] = new JniArgumentValue(context == null ? IntPtr.Zero : ((Java.Lang.Object)context).Handle);
                __args[1] = new JniArgumentValue(iconId);
                __args[2] = new JniArgumentValue(native_title);
                __args[3] = new JniArgumentValue(native_message);

                JniObjectReference __rm = _members.InstanceMethods.InvokeVirtualObjectMethod("showOrUpdateNotification.(Landroid/content/Context;ILjava/lang/String;Ljava/lang/String;)Landroid/app/Notification;", this, __args);
                // TransferLocalRef hands the returned reference to the Notification wrapper, which
                // then owns and releases it.
                return Java.Lang.Object.GetObject<Android.App.Notification>(__rm.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_title);
                JNIEnv.DeleteLocalRef(native_message);
                GC.KeepAlive(context);
            }
        }
    }
}
