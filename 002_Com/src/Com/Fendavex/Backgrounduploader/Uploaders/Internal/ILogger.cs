/*
 * Maps a Java interface onto a managed interface so that Java objects implementing it can be used
 * from C#. Each member's Register attribute gives the Java method name and JNI signature, plus the
 * handler used when Java calls a managed implementation.
 */
using System;
using Android.Runtime;

namespace Com.Fendavex.Backgrounduploader.Uploaders.Internal
{
    [Register("com/fendavex/backgrounduploader/uploaders/internal/Logger", "", "Com.Fendavex.Backgrounduploader.Uploaders.Internal.ILoggerInvoker")]
    public interface ILogger : Android.Runtime.IJavaObject, IDisposable, Java.Interop.IJavaPeerable
    {
        [Register("i", "(Ljava/lang/String;Ljava/lang/String;)V", "GetI_Ljava_lang_String_Ljava_lang_String_Handler:Com.Fendavex.Backgrounduploader.Uploaders.Internal.ILoggerInvoker, BackgroundUploader")]
        void I(string p0, string p1);
        [Register("e", "(Ljava/lang/String;Ljava/lang/String;)V", "GetE_Ljava_lang_String_Ljava_lang_String_Handler:Com.Fendavex.Backgrounduploader.Uploaders.Internal.ILoggerInvoker, BackgroundUploader")]
        void E(string p0, string p1);
        /// <summary>
        /// This overload adds a Java Throwable, which is why it needs its own JNI signature even
        /// though it shares the Java name with the two-string call.
        /// </summary>
        [Register("e", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/Throwable;)V", "GetE_Ljava_lang_String_Ljava_lang_String_Ljava_lang_Throwable_Handler:Com.Fendavex.Backgrounduploader.Uploaders.Internal.ILoggerInvoker, BackgroundUploader")]
        void E(string p0, string p1, Java.Lang.Throwable p2);
    }
}
