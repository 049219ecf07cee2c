/*
 * Runs a license check on top of a native library, keeping one native context and the stored key
 * data in a process-wide singleton. Construction queues native init on a thread-pool thread; a
 * check then loads the stored server text, key, hardware info and timestamp into the context once
 * (WalkMaze) and verifies them (Check). When that local check does not succeed and credentials are
 * set, an online round runs: native KeyExchange, POST to the key-exchange URL, native Register,
 * POST to the decrypt-data URL, then copying the new key data out of the context and verifying
 * again. Every outcome reaches subscribers through OnCallback, which drops events while a check is
 * running or within three seconds of the last one.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Json;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Syromex.AntiPiracy
{
    public class AntiPiracyMgr : IDisposable
    {
        const int buf_len = 256;

        /// <summary>
        /// Created lazily in Instance under syncObject, so every caller shares one native context
        /// and one set of stored key data.
        /// </summary>
        static AntiPiracyMgr instance;

        /// <summary>
        /// Passed by ref to every native call; it holds the server key, hardware info, timestamp
        /// and the Routine arguments and result between calls.
        /// </summary>
        NativeMethods.AP_CTX apInfo;
        NativeMethods.ErrorInfo errorInfo;
        bool inited;

        string appKey;
        string appSecret;
        string user;
        string pid;
        string uid;
        string funcId;
        string clientSign;

        AccountType accountType;

        /// <summary>
        /// Holding the delegate in a field keeps it reachable as long as the manager lives, which a
        /// delegate handed to native code through SymeLiaInit needs, since its marshaled pointer
        /// stops working once the delegate is collected.
        /// </summary>
        NativeMethods.AP_CALLBACK callback;

        /// <summary>
        /// The environment variable ANTIPIRACY_SERVER, read once. When set, it stands for the
        /// scheme and host of both servers. Declared before the URLs, whose initializers read it.
        /// </summary>
        static readonly string server = Environment.GetEnvironmentVariable("ANTIPIRACY_SERVER");

        /// <summary>
        /// UseCCHost picks between this pair and the pair below; OnServer keeps each path, so the
        /// alternative key-exchange URL stays on its own version segment.
        /// </summary>
        static string keyExchangeUrl = OnServer("https://antipiracy.example/v1.0/key-exchange");
        static string keyDecryptDataUrl = OnServer("https://antipiracy.example/v1.0/decrypt-data");

        static string cckeyExchangeUrl = OnServer("https://cc-antipiracy.example/v2.0/key-exchange");
        static string cckeyDecryptDataUrl = OnServer("https://cc-antipiracy.example/v1.0/decrypt-data");

        /// <summary>
        /// Puts the url on the server setting, so http://127.0.0.1:8080 turns the first URL into
        /// http://127.0.0.1:8080/v1.0/key-exchange. Unset, the URL stays as it is.
        /// </summary>
        static string OnServer(string url)
        {
            // AbsolutePath keeps only the path of url, so any query is dropped; TrimEnd stops a
            // trailing slash on the setting from doubling the slash the path begins with.
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).AbsolutePath;
        }

        static readonly object syncObject = new object();

        string serverText;
        byte[] serverKey;
        byte[] hwinfo;
        ulong saveTscp;

        AntiPiracyErrorCode errorCode;
        string message;
        bool checking;
        /// <summary>
        /// Environment.TickCount of the last delivered event; OnCallback compares against it for
        /// its three-second throttle.
        /// </summary>
        int callbacktick;
        /// <summary>
        /// True once WalkMaze has succeeded for the current key data; Reset and Init clear it so
        /// the data is loaded again into a fresh context.
        /// </summary>
        bool hasWalkMaze;
        bool useCCHost = false;
        /// <summary>
        /// Last value reported by the certificate validation callback; DoOnlineCheck turns any
        /// non-None value into result code 10004.
        /// </summary>
        SslPolicyErrors sslPolicyErrors;

        /// <summary>
        /// Used for every web request; the Timeout setter keeps it at one second or more.
        /// </summary>
        TimeSpan timeout = TimeSpan.FromSeconds(30);

        class WebClientEx : WebClient
        {
            TimeSpan timeout;

            public WebClientEx()
            {
                this.timeout = TimeSpan.FromSeconds(30.0);
            }

            public WebClientEx(TimeSpan timeout)
            {
                this.timeout = timeout;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                // Floors the timeout at one second and applies it both to getting a response and
                // to reading or writing the stream, so 30 seconds becomes 30000 ms for each.
                var ms = (int)Math.Max(1000, timeout.TotalMilliseconds);
                request.Timeout = ms;

                var hwr = request as HttpWebRequest;
                if (hwr != null)
                {
                    hwr.ReadWriteTimeout = ms;
                }
                return request;

            }
        }

        // after check.
        int nErrorNumber;
        bool checkOnline;

        // callback event.
        AntiPiracyCallback checkPiracy;

        /// <summary>
        /// Private so Instance is the only way in; AsyncInit returns at once, and later Init calls
        /// either wait on syncObject for this one or find inited already set.
        /// </summary>
        AntiPiracyMgr()
        {
            apInfo = new NativeMethods.AP_CTX();
            errorInfo = new NativeMethods.ErrorInfo();

            callback = CALLBACK;

            AsyncInit();
        }

        public static AntiPiracyMgr Instance
        {
            get
            {
                lock (syncObject)
                {
                    if (instance == null)
                    {
                        instance = new AntiPiracyMgr();
                    }
                    return instance;
                }
            }
        }

        ~AntiPiracyMgr()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Both Dispose and the finalizer end in Free; the disposing flag changes nothing.
        /// </summary>
        void Dispose(bool disposing)
        {
            // dispose unmanaged first.
            Free();
        }

        /// <summary>
        /// Entry point for codes the native library reports on its own; it records the code, builds
        /// a full event from the native error struct and the stored key data, and raises it.
        /// </summary>
        unsafe void CALLBACK(uint errorCode, ref NativeMethods.ErrorInfo error)
        {
            System.Diagnostics.Trace.WriteLine("errorCode" + errorCode);
            lock (syncObject)
            {
                this.errorCode = (AntiPiracyErrorCode)errorCode;

                errorInfo = error;
                string file;
                // file_name is a fixed-size buffer inside the struct, so it must be pinned to take
                // its address; PtrToStringUni reads UTF-16 characters up to the first null.
                fixed (char* p = errorInfo.file_name)
                {
                    file = Marshal.PtrToStringUni((IntPtr)p);
                }

                // error and errorInfo hold the same values here, because errorInfo was assigned
                // from error just above.
                var arg = new AntiPiracyEventArgs(
                    CheckCode((AntiPiracyErrorCode)errorCode),
                    errorCode,
                    message,
                    serverText,
                    serverKey,
                    saveTscp,
                    errorInfo.file_checksum,
                    errorInfo.memory_checksum,
                    file,
                    errorInfo.crc32_a,
                    errorInfo.crc32_tick_count_a,
                    error.new_crc32,
                    error.new_crc32_tick_count,
                    errorInfo.buffer,
                    errorInfo.buffer_length,
                    errorInfo.param);

                arg.Hwinfo = hwinfo;
                arg.CheckOnline = checkOnline;

                // Handlers run with syncObject held, so other threads entering any locked member
                // wait until the handler returns.
                OnCallback(arg);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: native init runs only while inited is false, so a failed init
        /// is retried on the next call, and its code is kept in errorCode for checks that find
        /// inited false.
        /// </summary>
        void Init()
        {
            lock (syncObject)
            {
                try
                {
                    if (!inited)
                    {
                        // A fresh native context has none of the stored key data loaded, so
                        // WalkMaze has to run again.
                        hasWalkMaze = false;
                        var err = NativeMethods.SymeLiaInit(ref apInfo, callback);
                        nErrorNumber = err;
                        var code = (AntiPiracyErrorCode)err;
                        inited = code == AntiPiracyErrorCode.Ok;
                        if (!inited)
                        {
                            errorCode = code;
                        }
                    }
                }
                catch (DllNotFoundException e)
                {
                    errorCode = AntiPiracyErrorCode.DllNotFound;
                    // Sets a fixed number for the missing library so ErrorNumber never reports a
                    // stale native result in this case.
                    nErrorNumber = 80000001;
                    message = e.Message;
                }
            }
        }

        public void AsyncInit()
        {
            ThreadPool.QueueUserWorkItem(state => { Init(); });
        }

        /// <summary>
        /// Stores key data from an earlier session and starts a background check, which tries that
        /// data locally before going online. Nothing starts while a check runs or when the text or
        /// key is missing; a zero timestamp still starts one, but its local step then fails at
        /// once.
        /// </summary>
        public void LoadOfflineKey(string serverText, byte[] serverKey, ulong saveTscp)
        {
            this.serverText = serverText;
            this.serverKey = serverKey;
            this.saveTscp = saveTscp;

            if (!checking && !string.IsNullOrEmpty(serverText) && serverKey != null)
            {
                checking = true;
                ThreadPool.QueueUserWorkItem(DoOnlineCheck);
            }
        }

        public byte[] ServerKey
        {
            get
            {
                return serverKey;
            }
        }

        public ulong SaveTscp
        {
            get
            {
                return saveTscp;
            }
        }

        /// <summary>
        /// Clears everything tied to the previous account so its key data is never checked for a
        /// different appKey, user or pid.
        /// </summary>
        void Reset()
        {
            serverText = null;
            serverKey = null;
            hwinfo = null;
            saveTscp = 0;

            hasWalkMaze = false;
        }

        /// <summary>
        /// Maps native and server codes to three outcomes: Ok gives Success; SignatureError,
        /// HashVerify and Piracy give Piracy; every other code, DllNotFound and web status codes
        /// included, gives Failure.
        /// </summary>
        AntiPiracyResult CheckCode(AntiPiracyErrorCode code)
        {
            switch (code)
            {
                case AntiPiracyErrorCode.Ok:
                    return AntiPiracyResult.Success;
                case AntiPiracyErrorCode.SignatureError:
                case AntiPiracyErrorCode.HashVerify:
                case AntiPiracyErrorCode.Piracy:
                    return AntiPiracyResult.Piracy;
                default:
                    return AntiPiracyResult.Failure;
            }
        }

        /// <summary>
        /// Needs text, key and a non-zero timestamp, otherwise it returns Failure without calling
        /// native code. WalkMaze loads the data once per key set, and Check verifies it on every
        /// call.
        /// </summary>
        AntiPiracyResult DoOfflineCheck()
        {
            if (!String.IsNullOrEmpty(serverText) && serverKey != null && saveTscp != 0)
            {
                lock (syncObject)
                {
                    Init();

                    if (!hasWalkMaze)
                    {
                        errorCode = WalkMaze(serverText, serverKey, saveTscp, hwinfo);
                        // A failed WalkMaze leaves hasWalkMaze false, so the next call retries the
                        // load instead of running Check on a context without key data.
                        hasWalkMaze = errorCode == AntiPiracyErrorCode.Ok;
                    }
                    if (errorCode == AntiPiracyErrorCode.Ok)
                    {
                        errorCode = Check();
                    }
                    return CheckCode(errorCode);
                }
            }
            return AntiPiracyResult.Failure;
        }

        public void OnlineCheck(string appKey, string appSecret, AccountType accountType, string user, int pid, string uid = "", string funcId = "")
        {
            OnlineCheck(appKey, appSecret, accountType, user, pid.ToString(CultureInfo.InvariantCulture), uid, funcId);
        }

        /// <summary>
        /// Any change in account identity discards the stored key data first. Optional arguments
        /// replace stored values only when non-empty, non-null or non-zero. The local check runs on
        /// the caller's thread, and an online check is queued only when it does not succeed.
        /// </summary>
        public void OnlineCheck(string appKey, string appSecret, AccountType accountType, string user, string pid = "", string uid = "", string funcId = "",
            string serverText = "", byte[] serverKey = null, ulong saveTscp = 0, byte[] hwinfo = null)
        {
            if (appKey != this.appKey
                || appSecret != this.appSecret
                || accountType != this.accountType
                || user != this.user
                || pid != this.pid
                || uid != this.uid
                || funcId != this.funcId)
            {
                Reset();
            }
            this.appKey = appKey;
            this.appSecret = appSecret;
            this.accountType = accountType;
            this.user = user;
            this.pid = pid;
            this.uid = uid;
            this.funcId = funcId;
            if (!String.IsNullOrEmpty(serverText))
            {
                this.serverText = serverText;
            }
            if (serverKey != null)
            {
                this.serverKey = serverKey;
            }
            if (saveTscp != 0)
            {
                this.saveTscp = saveTscp;
            }
            if (hwinfo != null)
            {
                this.hwinfo = hwinfo;
            }

            if (!checking)
            {
                // checking stays true until LocalCheck succeeds or the queued DoOnlineCheck
                // finishes; meanwhile further calls only update the stored values.
                checking = true;
                if (LocalCheck() != AntiPiracyResult.Success)
                {
                    ThreadPool.QueueUserWorkItem(DoOnlineCheck);
                }
            }
        }

        // just use for waf
        public void OnlineCheckWAF(string appKey, string appSecret, AccountType accountType, string user, string pid = "", 
            string uid = "", string funcId = "", string clientSign = "",
            string serverText = "", byte[] serverKey = null, ulong saveTscp = 0, byte[] hwinfo = null)
        {
            // Stored only here and sent as device_no when the account type is WAF.
            this.clientSign = clientSign;
            OnlineCheck(appKey, appSecret, accountType, user, pid,
                uid, funcId, serverText, serverKey, saveTscp, hwinfo);
        }

        /// <summary>
        /// Adapter so the parameterless check can be queued as a WaitCallback.
        /// </summary>
        void DoOnlineCheck(object userState)
        {
            DoOnlineCheck();
        }

        // called only when checking online...
        public AntiPiracyResult DoOnlineCheck(string appKey, string appSecret, AccountType accountType, string user,
            int pid, string uid = "", string funcId = "")
        {
            return DoOnlineCheck(appKey, appSecret, accountType, user, pid.ToString(CultureInfo.InvariantCulture), uid, funcId);
        }

        /// <summary>
        /// Applies the same identity and override rules as OnlineCheck, but runs the whole check on
        /// the calling thread and returns its result; the event is raised as well.
        /// </summary>
        public AntiPiracyResult DoOnlineCheck(string appKey, string appSecret, AccountType accountType, string user,
            string pid, string uid, string funcId,
            string serverText = "", byte[] serverKey = null, ulong saveTscp = 0, byte[] hwinfo = null)
        {
            if (appKey != this.appKey
                || appSecret != this.appSecret
                || accountType != this.accountType
                || user != this.user
                || pid != this.pid
                || uid != this.uid
                || funcId != this.funcId)
            {
                Reset();
            }
            this.appKey = appKey;
            this.appSecret = appSecret;
            this.accountType = accountType;
            this.user = user;
            this.pid = pid;
            this.uid = uid;
            this.funcId = funcId;
            if (!String.IsNullOrEmpty(serverText))
            {
                this.serverText = serverText;
            }
            if (serverKey != null)
            {
                this.serverKey = serverKey;
            }
            if (saveTscp != 0)
            {
                this.saveTscp = saveTscp;
            }
            if (hwinfo != null)
            {
                this.hwinfo = hwinfo;
            }

            return DoOnlineCheck();
        }

        /// <summary>
        /// Copies the type and six arguments into the context, lets the native library run the
        /// routine, and returns what it left in args_ret. Only a Piracy result raises an event.
        /// When user or pid is null, fixed default strings are passed instead.
        /// </summary>
        public IntPtr Routine(int type, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, IntPtr arg6)
        {
            Init();

            apInfo.routine_type = (uint)type;
            apInfo.args1 = arg1;
            apInfo.args2 = arg2;
            apInfo.args3 = arg3;
            apInfo.args4 = arg4;
            apInfo.args5 = arg5;
            apInfo.args6 = arg6;

            var err = NativeMethods.Routine(ref apInfo, user ?? "dr.fone", pid ?? "3360");
            nErrorNumber = err;

            var result = CheckCode((AntiPiracyErrorCode)err);
            if (result == AntiPiracyResult.Piracy)
            {
                OnCallback(result, (uint)err, message);
            }

            return apInfo.args_ret;
        }

        /// <summary>
        /// On Success it clears checking before raising the event, since OnCallback drops events
        /// while checking is set. Any other result raises nothing here, leaving the event to the
        /// online path, and an exception is logged and gives Failure.
        /// </summary>
        AntiPiracyResult LocalCheck()
        {
            AntiPiracyResult result = AntiPiracyResult.Failure;
            try
            {
                Init();
                if (!inited)
                {
                    return result = CheckCode(errorCode);
                }
                return result = DoOfflineCheck();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("local Check failed" + e.Message);
            }
            finally
            {
                if (result == AntiPiracyResult.Success)
                {
                    checking = false;
                    OnCallback(result, (uint)errorCode, message);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs native init, then the local check, and goes online only when that gives Failure and
        /// user, appKey and appSecret are all set. The two POSTs chain through the native library:
        /// each reply text becomes the input of the next step. Without credentials it goes straight
        /// to the second local check. Every exit passes through finally, so exactly one event is
        /// attempted per call.
        /// </summary>
        unsafe AntiPiracyResult DoOnlineCheck()
        {
            bool onCallbacked = false;
            checkOnline = false;
            AntiPiracyResult result = AntiPiracyResult.Failure;
            try
            {
                // Resetting the throttle tick lets the final event of this check through, unless
                // TickCount itself is within three seconds of zero.
                callbacktick = 0;
                checking = true;
                Init();
                if (!inited)
                {
                    return result = CheckCode(errorCode);
                }

                result = DoOfflineCheck();
                if (result == AntiPiracyResult.Success)
                {
                    return result;
                }
                if (result == AntiPiracyResult.Piracy)
                {
                    return result;
                }

                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(appKey) && !string.IsNullOrEmpty(appSecret))
                {
                    string cryptText;
                    // Starts the exchange with empty text; the native library produces the first
                    // crypt text from its context.
                    errorCode = KeyExchange(string.Empty, out cryptText);
                    LogHwInfo();
                    if (errorCode != AntiPiracyErrorCode.Ok)
                    {
                        return result = CheckCode(errorCode);
                    }

                    // Only this first POST carries the account authentication fields, because
                    // checkAuth is true.
                    result = GetServerText(
                        useCCHost ? cckeyExchangeUrl : keyExchangeUrl, 
                        cryptText, true, out cryptText);
                    if (result != AntiPiracyResult.Success)
                    {
                        return result;
                    }

                    errorCode = Register(cryptText, out cryptText);
                    if (errorCode != AntiPiracyErrorCode.Ok)
                    {
                        return result = CheckCode(errorCode);
                    }

                    result = GetServerText(
                        useCCHost ? cckeyDecryptDataUrl : keyDecryptDataUrl,
                        cryptText, false, out cryptText);
                    if (result != AntiPiracyResult.Success)
                    {
                        return result;
                    }

                    checkOnline = true;
                    // The decrypted reply becomes the stored server text, which the final local
                    // check loads through WalkMaze.
                    serverText = cryptText;

                    // Copies 32 bytes of the fixed key buffer out of the context into a new array,
                    // replacing any key held before.
                    fixed (byte* p = apInfo.server_key)
                    {
                        serverKey = new byte[32];

                        Marshal.Copy((IntPtr)p, serverKey, 0, 32);
                    }

                    fixed (byte* p = apInfo.hw_info)
                    {
                        hwinfo = new byte[32];
                        Marshal.Copy((IntPtr)p, hwinfo, 0, 32);
                    }

                    // hasWalkMaze is still false here, so the next DoOfflineCheck loads this fresh
                    // data before Check.
                    saveTscp = apInfo.save_tscp;
                }
                result = DoOfflineCheck();
            }
            catch (DllNotFoundException ex)
            {
                result = AntiPiracyResult.Failure;
                errorCode = AntiPiracyErrorCode.DllNotFound;
                onCallbacked = true;
                checking = false;
                OnCallback(ex, (uint)errorCode);
            }
            catch (WebException ex)
            {
                result = AntiPiracyResult.Failure;
                // The code stored is the WebExceptionStatus value of the failure, not a server
                // code.
                errorCode = (AntiPiracyErrorCode)ex.Status;
                onCallbacked = true;
                checking = false;
                OnCallback(ex, (uint)errorCode);
            }
            catch (Exception ex)
            {
                result = AntiPiracyResult.Failure;
                onCallbacked = true;
                checking = false;
                OnCallback(ex, (uint)errorCode);
            }
            finally
            {
                // Cleared before the callback, which drops events while checking is true.
                checking = false;
                if (!onCallbacked)
                {
                    // A certificate problem seen during this check is reported as Failure with
                    // code 10004, whatever result the check reached.
                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        OnCallback(AntiPiracyResult.Failure, 10004, message);
                    }
                    else
                    {
                        OnCallback(result, (uint)errorCode, message);
                    }
                        
                }
                onCallbacked = true;
            }
            return result;
        }

        unsafe void LogHwInfo()
        {
            try
            {
                fixed (byte* p = apInfo.hw_info)
                {
                    var buf = new byte[32];
                    Marshal.Copy((IntPtr)p, buf, 0, 32);
                    System.Diagnostics.Trace.WriteLine("hw information:" + Convert.ToBase64String(buf));
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("log hwInfo failed" + e.Message);
            }
        }

        /// <summary>
        /// Posts one signed form and checks the signed reply. A non-zero code in 40001–40010 gives
        /// Piracy, and another non-zero code gives Failure with the server message. With Ok, the
        /// reply timestamp must echo ours and data.sign must match a local MD5, else code 30002;
        /// only then is Success returned.
        /// </summary>
        AntiPiracyResult GetServerText(string url, string text, bool checkAuth, out string outText)
        {
            outText = string.Empty;
            NameValueCollection form = new NameValueCollection();

            if (checkAuth)
            {
                // RegCode sends just the type; WID and WAF need both uid and funcId, else
                // ArgumentError is returned without a request; other account types add no auth
                // fields.
                switch (accountType)
                {
                    case AccountType.RegCode:
                        form.Add("auth_type", "1");
                        break;
                    case AccountType.WID:
                        if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(funcId))
                        {
                            form.Add("auth_type", "2");
                            form.Add("uid", uid);
                            form.Add("device_no", funcId);
                        }
                        else
                        {
                            errorCode = AntiPiracyErrorCode.ArgumentError;
                            return AntiPiracyResult.Failure;
                        }
                        break;
                    case AccountType.WAF:
                        if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(funcId))
                        {
                            form.Add("auth_type", "3");
                            form.Add("member_id", uid);
                            form.Add("function_id", funcId);
                            form.Add("device_no", clientSign);
                        }
                        else
                        {
                            errorCode = AntiPiracyErrorCode.ArgumentError;
                            return AntiPiracyResult.Failure;
                        }
                        break;
                }
            }

            form.Add("crypt_text", text);
            form.Add("app_key", appKey);

            DateTime utcBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
            // Whole seconds since the epoch, with the fraction truncated by the cast, written as
            // plain invariant digits.
            var timestamp = Convert.ToString((long)((DateTime.Now - utcBase).TotalSeconds),
                CultureInfo.InvariantCulture);
            form.Add("timestamp", timestamp);

            // Lowercase hex MD5 of the concatenation; for text "abc", key "k", timestamp "100" and
            // secret "s", the hashed string is "abck100s".
            form.Add("sign", ComputeMd5Hash(text + appKey + timestamp + appSecret));

            using (var wc = new WebClientEx(timeout))
            {
                // This callback is process-wide, so it also decides certificate checks for any
                // other request the process makes afterwards.
                ServicePointManager.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
                wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // Posts the form url-encoded; HTTP errors and timeouts throw WebException, which
                // DoOnlineCheck catches.
                var responseArray = wc.UploadValues(url, form);

                JsonValue response;
                using (var reader = new StreamReader(new MemoryStream(responseArray), Encoding.UTF8))
                {
                    response = JsonValue.Load(reader);
                }

                JsonValue codeValue;
                if (!response.TryGetValue("code", out codeValue))
                {
                    // A reply without code leaves errorCode unchanged, so the event carries
                    // whatever code was stored before.
                    return AntiPiracyResult.Failure;
                }

                errorCode = (AntiPiracyErrorCode)codeValue.Value<int>();
                if (errorCode != AntiPiracyErrorCode.Ok)
                {
                    if (((int)errorCode) >= 40001 && ((int)errorCode) <= 40010)
                    {
                        return AntiPiracyResult.Piracy;
                    }

                    message = (string)response["message"];
                    return AntiPiracyResult.Failure;
                }

                var data = response["data"];

                // Requiring our own timestamp back ties the reply to this request.
                var replyTimestamp = (string)data["timestamp"];
                if (replyTimestamp != timestamp)
                {
                    errorCode = (AntiPiracyErrorCode)30002;
                    return AntiPiracyResult.Failure;
                }

                // outText is set before the signature test, so a Failure after it still leaves
                // text in outText; callers return on Failure without using it.
                outText = data["server_text"].ToString();

                var localSign = ComputeMd5Hash(appKey + timestamp + appSecret);
                if (localSign != data["sign"].ToString())
                {
                    errorCode = (AntiPiracyErrorCode)30002;
                    return AntiPiracyResult.Failure;
                }

            }

            return AntiPiracyResult.Success;
        }

        bool RemoteCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Recorded so DoOnlineCheck can report certificate failures even though the web call
            // only sees a rejected connection.
            this.sslPolicyErrors = sslPolicyErrors;
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        [SuppressMessage("Microsoft.Security", "CA5351:DoNotUseBrokenCryptographicAlgorithms")]
        string ComputeMd5Hash(string value)
        {
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        AntiPiracyErrorCode KeyExchange(string text, out string cryptText)
        {
            lock (syncObject)
            {
                // When native init failed, the stored init code is returned instead of the native
                // result, while nErrorNumber still holds the raw number.
                nErrorNumber = NativeMethods.KeyExchange(ref apInfo, user, pid, text, out cryptText);
                return inited ? (AntiPiracyErrorCode)nErrorNumber : errorCode;
            }
        }

        AntiPiracyErrorCode Register(string text, out string serverText)
        {
            lock (syncObject)
            {
                nErrorNumber = NativeMethods.Register(ref apInfo, user, pid, text, out serverText);
                return inited ? (AntiPiracyErrorCode)nErrorNumber : errorCode;
            }
        }


        /// <summary>
        /// Copies at most 32 bytes of key and hardware info into the context's fixed buffers; a
        /// shorter array overwrites only the start of the buffer. Without a successful init it
        /// returns the stored init code.
        /// </summary>
        unsafe AntiPiracyErrorCode WalkMaze(string text, byte[] serverKey, ulong saveTscp, byte[] hwInfo)
        {
            string cryptText;
            if (inited)
            {
                if (serverKey != null)
                {
                    fixed (byte* p = apInfo.server_key)
                    {
                        Marshal.Copy(serverKey, 0, (IntPtr)p, Math.Min(serverKey.Length, 32));
                    }
                }
                if (hwInfo != null)
                {
                    fixed (byte* p = apInfo.hw_info)
                    {
                        Marshal.Copy(hwInfo, 0, (IntPtr)p, Math.Min(hwInfo.Length, 32));
                    }
                }
                apInfo.save_tscp = saveTscp;
                lock (syncObject)
                {
                    nErrorNumber = NativeMethods.WalkMaze(ref apInfo, user, pid, text, out cryptText);
                    return (AntiPiracyErrorCode)nErrorNumber;
                }
            }
            else
            {
                return errorCode;
            }
        }

        AntiPiracyErrorCode Check()
        {
            // Only called from DoOfflineCheck, which already holds syncObject.
            nErrorNumber = NativeMethods.Check(ref apInfo, user, pid.ToString(CultureInfo.InvariantCulture));
            return inited ? (AntiPiracyErrorCode)nErrorNumber : errorCode;
        }

        /// <summary>
        /// Releases the native context once. Empty user or pid are replaced by placeholder strings,
        /// because the native call takes both; clearing inited makes the next Init create a new
        /// context.
        /// </summary>
        void Free()
        {
            lock (syncObject)
            {
                if (inited)
                {
                    if(string.IsNullOrEmpty(user))
                    {
                        user = "user";
                    }

                    if(string.IsNullOrEmpty(pid))
                    {
                        pid = "pwd";
                    }

                    System.Diagnostics.Trace.WriteLine("start free method");
                    var r = NativeMethods.Free(ref apInfo, user, pid);
                    System.Diagnostics.Trace.WriteLine("free method completed return=" + r);
                    inited = false;
                }
            }
        }

        void OnCallback(Exception ex, uint errorCode)
        {
            OnCallback(new AntiPiracyEventArgs(ex, errorCode));
        }

        void OnCallback(AntiPiracyResult result, uint errorCode, string message)
        {
            var arg = new AntiPiracyEventArgs(result, errorCode, message, serverText, serverKey, saveTscp);
            arg.Hwinfo = hwinfo;
            arg.CheckOnline = checkOnline;
            OnCallback(arg);
        }

        /// <summary>
        /// Delivers an event only when no check is running and more than 3000 ms have passed since
        /// the last delivery. With last 10000 and now 12500, the gap is 2500 and the event is
        /// dropped. The int subtraction still gives the right gap after TickCount wraps to
        /// negative.
        /// </summary>
        void OnCallback(AntiPiracyEventArgs e)
        {
            var nowTickCount = Environment.TickCount;
            if (!checking && nowTickCount - callbacktick > 3000)
            {
                callbacktick = nowTickCount;
                // Copies the delegate to a local so an unsubscription between the null test and
                // the call cannot make the call fail.
                var handler = checkPiracy;
                e.ErrorNumber = nErrorNumber;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
        }

        public string UID
        {
            get
            {
                return user;
            }
        }

        public string PID
        {
            get
            {
                return pid;
            }
        }

        public TimeSpan Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                // Clamps small values up, so 500 ms becomes one second.
                TimeSpan min = TimeSpan.FromSeconds(1d);
                if (value < min)
                {
                    value = min;
                }
                timeout = value;
            }
        }

        public bool UseCCHost
        {
            get { return useCCHost; }
            set { useCCHost = value; }
        }

        /// <summary>
        /// Lock-free add and remove. The compare-exchange retries until no other thread has changed
        /// checkPiracy between the read and the write.
        /// </summary>
        public event AntiPiracyCallback CheckPiracy
        {
            add
            {
                AntiPiracyCallback old = checkPiracy, current;
                do
                {
                    current = old;
                    AntiPiracyCallback updated = (AntiPiracyCallback)Delegate.Combine(current, value);
                    old = Interlocked.CompareExchange(ref checkPiracy, updated, current);
                } while (old != current);
            }
            remove
            {
                AntiPiracyCallback old = checkPiracy, current;
                do
                {
                    current = old;
                    AntiPiracyCallback updated = (AntiPiracyCallback)Delegate.Remove(current, value);
                    old = Interlocked.CompareExchange(ref checkPiracy, updated, current);
                } while (old != current);
            }
        }

        /// <summary>
        /// The last raw number from a native call, or the fixed number set when the library is
        /// missing.
        /// </summary>
        public int ErrorNumber
        {
            get { return nErrorNumber; }
        }
    }

}
