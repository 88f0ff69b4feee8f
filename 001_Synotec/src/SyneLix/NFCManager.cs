using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Nfc;
using Android.Nfc.Tech;
using Android.OS;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;

namespace SyneLix;

/// <summary>
/// Reads and writes NDEF records on the tag the user holds to the phone. A read or write waits
/// for the tag's intent (HandleIntent, from the activity's NFC foreground dispatch) until it times
/// out; the outcome goes to the device's NFC callbacks: the records read by key, an empty set
/// after a write, or an "Error" entry.
/// </summary>
public class NFCManager
{
    private readonly Handler _handler = new Handler(Looper.MainLooper);
    private Action _timeout;
    private string _mimeType;
    private string _writeValue;
    private bool _lockOnWrite;
    private bool _isWriting;

    /// <summary>
    /// Null on a phone without NFC.
    /// </summary>
    public NfcAdapter NfcAdapter { get; }

    public bool IsWaiting => _timeout != null;

    public NFCManager(Context context)
    {
        NfcAdapter = NfcAdapter.GetDefaultAdapter(context);
    }

    public void StartRead(string mimeType, Action onTimeout, int timeoutSeconds)
    {
        Start(mimeType, null, false, false, onTimeout, timeoutSeconds);
    }

    public void StartWrite(string mimeType, string value, bool lockOnWrite, Action onTimeout, int timeoutSeconds)
    {
        Start(mimeType, value, lockOnWrite, true, onTimeout, timeoutSeconds);
    }

    private void Start(string mimeType, string value, bool lockOnWrite, bool isWriting, Action onTimeout, int timeoutSeconds)
    {
        Stop();
        if (NfcAdapter == null)
        {
            AppConfig.DeviceInfo.RaiseNFCCaptured(ErrorResult());
            return;
        }
        if (!NfcAdapter.IsEnabled)
        {
            AppConfig.DeviceInfo.NFCNotEnabled?.Invoke();
            return;
        }
        _mimeType = mimeType;
        _writeValue = value;
        _lockOnWrite = lockOnWrite;
        _isWriting = isWriting;
        _timeout = () =>
        {
            Stop();
            onTimeout?.Invoke();
        };
        _handler.PostDelayed(_timeout, timeoutSeconds * 1000L);
    }

    /// <summary>
    /// Ends the wait; true when one was going.
    /// </summary>
    public bool Cancel()
    {
        var wasWaiting = IsWaiting;
        Stop();
        return wasWaiting;
    }

    private void Stop()
    {
        if (_timeout != null)
            _handler.RemoveCallbacks(_timeout);
        _timeout = null;
    }

    /// <summary>
    /// A tag came in: it is read or written when an operation waits for one.
    /// </summary>
    public void HandleIntent(Intent intent)
    {
        if (!IsWaiting || intent == null)
            return;
        Stop();
        Dictionary<string, string> result;
        try
        {
            var tag = intent.GetParcelableExtra(NfcAdapter.ExtraTag) as Tag;
            result = _isWriting ? Write(tag) : ReadRecords(GetMessages(intent, tag));
        }
        catch (Exception e)
        {
            AppConfig.Logger.Error("NFCManager.HandleIntent", e);
            result = ErrorResult();
        }
        AppConfig.DeviceInfo.RaiseNFCCaptured(result);
    }

    /// <summary>
    /// The link or text of the first record of a tag intent, or null.
    /// </summary>
    public static string ReadIntent(Intent intent)
    {
        var record = GetMessages(intent, null).SelectMany(m => m.GetRecords() ?? new NdefRecord[0]).FirstOrDefault();
        if (record == null)
            return null;
        return record.ToUri()?.ToString() ?? PayloadText(record);
    }

    private Dictionary<string, string> Write(Tag tag)
    {
        var ndef = tag == null ? null : Ndef.Get(tag);
        if (ndef == null)
            return ErrorResult();
        try
        {
            ndef.Connect();
            if (!ndef.IsWritable)
                return ErrorResult();
            var mimeType = _mimeType.HasValue() ? _mimeType : "text/plain";
            var record = NdefRecord.CreateMime(mimeType, Encoding.UTF8.GetBytes(_writeValue ?? string.Empty));
            ndef.WriteNdefMessage(new NdefMessage(new[] { record }));
            if (_lockOnWrite && ndef.CanMakeReadOnly())
                ndef.MakeReadOnly();
            return new Dictionary<string, string>();
        }
        finally
        {
            ndef.Close();
        }
    }

    /// <summary>
    /// The records of the wanted MIME type (all of them when none has it), each under its id, or
    /// "Record1", "Record2"... when it has none.
    /// </summary>
    private Dictionary<string, string> ReadRecords(List<NdefMessage> messages)
    {
        var records = messages.SelectMany(m => m.GetRecords() ?? new NdefRecord[0]).ToList();
        if (_mimeType.HasValue() && records.Any(r => r.ToMimeType().FastEqualsIgnoreCase(_mimeType)))
            records = records.Where(r => r.ToMimeType().FastEqualsIgnoreCase(_mimeType)).ToList();
        var result = new Dictionary<string, string>();
        for (var i = 0; i < records.Count; i++)
        {
            var id = records[i].GetId();
            var key = id != null && id.Length > 0 ? Encoding.UTF8.GetString(id) : "Record" + (i + 1);
            result[key] = records[i].ToUri()?.ToString() ?? PayloadText(records[i]);
        }
        return result;
    }

    /// <summary>
    /// The messages the intent carries, else those read from the tag.
    /// </summary>
    private static List<NdefMessage> GetMessages(Intent intent, Tag tag)
    {
        var messages = intent?.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages)?.OfType<NdefMessage>().ToList() ?? new List<NdefMessage>();
        if (messages.Count > 0 || tag == null)
            return messages;
        var ndef = Ndef.Get(tag);
        if (ndef == null)
            return messages;
        try
        {
            ndef.Connect();
            var message = ndef.NdefMessage;
            if (message != null)
                messages.Add(message);
        }
        finally
        {
            ndef.Close();
        }
        return messages;
    }

    /// <summary>
    /// A text record's text without its status byte and language code; any other payload as
    /// UTF-8.
    /// </summary>
    private static string PayloadText(NdefRecord record)
    {
        var payload = record.GetPayload() ?? new byte[0];
        if (record.Tnf == NdefRecord.TnfWellKnown && (record.GetTypeInfo() ?? new byte[0]).SequenceEqual(NdefRecord.RtdText) && payload.Length > 0)
        {
            var languageLength = payload[0] & 0x3F;
            var utf16 = (payload[0] & 0x80) != 0;
            var start = 1 + languageLength;
            return (utf16 ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(payload, start, Math.Max(0, payload.Length - start));
        }
        return Encoding.UTF8.GetString(payload);
    }

    private static Dictionary<string, string> ErrorResult() => new Dictionary<string, string> { { "Error", AppStrings.Current.NFCError } };
}
