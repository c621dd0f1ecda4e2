// Stand-in for libzkfpcsharp (the ZKTeco fingerprint reader SDK, not a NuGet package).
// A device: this stand-in finds no reader. Init succeeds, GetDeviceCount returns 0, OpenDevice and
// DBInit return IntPtr.Zero, every other call reports ZKFP_ERR_NO_DEVICE / ZKFP_ERR_NOT_OPENED, so
// enrolment and identification report that no reader is there. Only the members the code calls.
using System;

namespace libzkfpcsharp
{
    public class zkfp
    {
        public const int ZKFP_ERR_ALREADY_INIT = 1;
        public const int ZKFP_ERR_OK = 0;
        public const int ZKFP_ERR_INITLIB = -1;
        public const int ZKFP_ERR_INIT = -2;
        public const int ZKFP_ERR_NO_DEVICE = -3;
        public const int ZKFP_ERR_NOT_SUPPORT = -4;
        public const int ZKFP_ERR_INVALID_PARAM = -5;
        public const int ZKFP_ERR_OPEN = -6;
        public const int ZKFP_ERR_INVALID_HANDLE = -7;
        public const int ZKFP_ERR_CAPTURE = -8;
        public const int ZKFP_ERR_BUSY = -10;
        public const int ZKFP_ERR_MERGE = -22;
        public const int ZKFP_ERR_NOT_OPENED = -23;
        public const int ZKFP_ERR_NOT_INIT = -24;
        public const int ZKFP_ERR_ALREADY_OPENED = -25;
        public const int ZKFP_ERR_FAIL = -17;
    }

    public class zkfp2
    {
        public static int Init() => zkfp.ZKFP_ERR_OK;
        public static int Terminate() => zkfp.ZKFP_ERR_OK;
        public static int GetDeviceCount() => 0;
        public static IntPtr OpenDevice(int index) => IntPtr.Zero;
        public static int CloseDevice(IntPtr devHandle) => zkfp.ZKFP_ERR_NOT_OPENED;
        public static int GetParameters(IntPtr devHandle, int code, byte[] paramValue, ref int size) => zkfp.ZKFP_ERR_NOT_OPENED;
        public static int SetParameters(IntPtr devHandle, int code, byte[] paramValue, int size) => zkfp.ZKFP_ERR_NOT_OPENED;
        public static int AcquireFingerprint(IntPtr devHandle, byte[] imgBuffer, byte[] template, ref int size) => zkfp.ZKFP_ERR_NO_DEVICE;
        public static IntPtr DBInit() => IntPtr.Zero;
        public static int DBFree(IntPtr dbHandle) => zkfp.ZKFP_ERR_OK;
        public static int DBAdd(IntPtr dbHandle, int fid, byte[] regTemplate) => zkfp.ZKFP_ERR_INVALID_HANDLE;
        public static int DBDel(IntPtr dbHandle, int fid) => zkfp.ZKFP_ERR_INVALID_HANDLE;
        public static int DBClear(IntPtr dbHandle) => zkfp.ZKFP_ERR_INVALID_HANDLE;
        public static int DBMerge(IntPtr dbHandle, byte[] temp1, byte[] temp2, byte[] temp3, byte[] regTemp, ref int regTempLen) => zkfp.ZKFP_ERR_INVALID_HANDLE;
        public static int DBIdentify(IntPtr dbHandle, byte[] template, ref int fid, ref int score) => zkfp.ZKFP_ERR_INVALID_HANDLE;
        public static int DBMatch(IntPtr dbHandle, byte[] template1, byte[] template2) => 0;
    }
}
