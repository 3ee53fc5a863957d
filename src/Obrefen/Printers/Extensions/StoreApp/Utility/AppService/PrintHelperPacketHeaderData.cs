using System.Runtime.InteropServices;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    /// <summary>
    /// The fixed-size header in front of every packet on the pipe; both ends marshal this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PrintHelperPacketHeaderData
    {
        public byte SignatureByte;
        public int InstanceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string FunctionName;
        public int MessageNumber;
        [MarshalAs(UnmanagedType.I1)]
        public bool IsRequest;
        public int ResponsePacketNumber;
        [MarshalAs(UnmanagedType.I1)]
        public bool IsFinalResponsePacket;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string OptionalStatusOrErrorMessage256CharsMax;
        public int MessageSize;
    }
}
