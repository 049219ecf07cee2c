/*
 * Carries the outcome of one anti-piracy check to CheckPiracy subscribers: a result, a numeric
 * code, a message, the stored server text, key and timestamp, and, for the native-callback case,
 * checksum and CRC details taken from the native error struct. The exception constructor hands the
 * exception to ErrorEventArgs, while the other two pass null, so GetException returns null for
 * them. The manager fills Hwinfo, CheckOnline and ErrorNumber after construction, just before
 * raising the event.
 */
using System;
using System.IO;

namespace Syromex.AntiPiracy
{
    public class AntiPiracyEventArgs : ErrorEventArgs
    {
        AntiPiracyResult result;
        uint errorCode;
        string message;
        string serverText;
        byte[] serverKey;
        byte[] hwinfo;
        ulong saveTscp;
        uint param;

        // check error part
        uint fileCheckSum;
        uint memoryCheckSum;
        string modelName;
        uint crc32_a;
        ulong crc32_tick_count_a;
        uint new_crc32;
        ulong new_crc32_tick_count;
        /// <summary>
        /// Only the pointer value is copied, together with bufferLength, never the bytes it points
        /// to, so reading through it depends on that native memory still being valid when a handler
        /// runs.
        /// </summary>
        IntPtr buffer;
        uint bufferLength;

        /// <summary>
        /// Used for exceptions caught during a check: Result is always Failure, Message copies the
        /// exception's message, and every server and checksum field keeps its default of null or
        /// zero.
        /// </summary>
        public AntiPiracyEventArgs(Exception ex, uint errorCode)
            : base(ex)
        {
            this.result = AntiPiracyResult.Failure;
            this.errorCode = errorCode;
            this.message = ex.Message;
        }

        /// <summary>
        /// Used for ordinary results; the checksum, CRC and buffer fields stay zero or null unless
        /// the sixteen-argument constructor chains through here.
        /// </summary>
        public AntiPiracyEventArgs(AntiPiracyResult result, uint errorCode, string message, string serverText, byte[] serverKey, ulong saveTscp)
            : base(null)
        {
            this.result = result;
            this.errorCode = errorCode;
            this.message = message;
            this.serverText = serverText;
            this.serverKey = serverKey;
            this.saveTscp = saveTscp;

        }

        /// <summary>
        /// Runs the six-argument constructor first, then sets the fields that only the native error
        /// callback supplies.
        /// </summary>
        public AntiPiracyEventArgs(AntiPiracyResult result, uint errorCode, string message, string serverText, byte[] serverKey, ulong saveTscp,
            uint fileCheckSum, uint memoryCheckSum, string modelName, uint crc32_a, ulong crc32_tick_count_a,
            uint new_crc32, ulong new_crc32_tick_count, IntPtr buffer, uint bufferLength, uint param)
            : this(result, errorCode, message, serverText, serverKey, saveTscp)
        {
            this.fileCheckSum = fileCheckSum;
            this.memoryCheckSum = memoryCheckSum;
            this.modelName = modelName;
            this.crc32_a = crc32_a;
            this.crc32_tick_count_a = crc32_tick_count_a;
            this.new_crc32 = new_crc32;
            this.new_crc32_tick_count = new_crc32_tick_count;
            this.buffer = buffer;
            this.bufferLength = bufferLength;
            this.param = param;
        }

        /// <summary>
        /// Set by the manager to its last raw error number just before the handler is invoked, so
        /// it can differ from ErrorCode, for example after a failed native init.
        /// </summary>
        public int ErrorNumber
        {
            get;
            set;
        }

        public AntiPiracyResult Result
        {
            get
            {
                return result;
            }
        }

        public uint ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
        }

        public string ServerText
        {
            get
            {
                return serverText;
            }
        }

        public byte[] ServerKey
        {
            get
            {
                return serverKey;
            }
        }
        /// <summary>
        /// The array reference is stored as given, so it is the same array the manager holds, not a
        /// copy.
        /// </summary>
        public byte[] Hwinfo
        {
            get
            {
                return hwinfo;
            }
            set
            {
                hwinfo = value;
            }
        }

        public ulong SaveTscp
        {
            get
            {
                return saveTscp;
            }
        }

        public uint FileCheckSum
        {
            get
            {
                return fileCheckSum;
            }
        }

        public uint MemoryCheckSum
        {
            get
            {
                return memoryCheckSum;
            }
        }

        public string ModelName
        {
            get
            {
                return modelName;
            }
        }

        public uint Crc32_a
        {
            get
            {
                return crc32_a;
            }
        }

        public ulong CrcTickCount_a
        {
            get
            {
                return crc32_tick_count_a;
            }
        }

        public uint NewCrc32
        {
            get
            {
                return new_crc32;
            }
        }

        public ulong NewCrcTickCount
        {
            get
            {
                return new_crc32_tick_count;
            }
        }

        public IntPtr Buffer
        {
            get
            {
                return buffer;
            }
        }

        public uint BufferLength
        {
            get
            {
                return bufferLength;
            }
        }

        public uint Param
        {
            get
            {
                return param;
            }
        }

        /// <summary>
        /// True only when the check that produced this event finished an online key exchange and
        /// stored new key data.
        /// </summary>
        public bool CheckOnline
        {
            get;
            set;
        }
    }
}
