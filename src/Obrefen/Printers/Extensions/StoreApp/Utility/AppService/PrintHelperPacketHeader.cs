/*
 * Represents the header of a print-helper packet as a wrapper around one marshalable data value,
 * with each property reading and writing that value. Both constructors stamp a fixed signature
 * byte. ToByteArray marshals the data through a temporary unmanaged buffer into exactly
 * GetHeaderDataSize bytes, and NewFromByteArray reverses that step. ToString gives a one-line
 * summary that differs for requests and responses.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    public class PrintHelperPacketHeader
    {
        /// <summary>
        /// Holds every header value. The properties only forward to it, so this value alone is what
        /// gets marshalled to and from bytes.
        /// </summary>
        private PrintHelperPacketHeaderData data;

        /// <summary>
        /// Private, so callers cannot change it. The constructors set it, and NewFromByteArray
        /// replaces it with whatever the incoming bytes hold.
        /// </summary>
        private byte SignatureByte
        {
            get { return data.SignatureByte; }
            set { data.SignatureByte = value; }
        }

        public int InstanceNumber
        {
            get { return data.InstanceNumber; }
            set { data.InstanceNumber = value; }
        }

        public string FunctionName
        {
            get { return data.FunctionName; }
            set { data.FunctionName = value; }
        }

        public int MessageNumber
        {
            get { return data.MessageNumber; }
            set { data.MessageNumber = value; }
        }

        public bool IsRequest
        {
            get { return data.IsRequest; }
            set { data.IsRequest = value; }
        }

        public int ResponsePacketNumber
        {
            get { return data.ResponsePacketNumber; }
            set { data.ResponsePacketNumber = value; }
        }

        public bool IsFinalResponsePacket
        {
            get { return data.IsFinalResponsePacket; }
            set { data.IsFinalResponsePacket = value; }
        }

        public string OptionalStatusOrErrorMessage256CharsMax
        {
            get { return data.OptionalStatusOrErrorMessage256CharsMax; }
            set { data.OptionalStatusOrErrorMessage256CharsMax = value; }
        }

        public int MessageSize
        {
            get { return data.MessageSize; }
            set { data.MessageSize = value; }
        }

        public PrintHelperPacketHeader()
        {
            SignatureByte = SIGNATURE_BYTE();
        }

        /// <summary>
        /// The optional arguments describe a plain request: response packet 0, not final, and an
        /// empty status. For example, (1, 5, 200, true) gives a request for message 5 whose size is
        /// 200.
        /// </summary>
        public PrintHelperPacketHeader(int instanceNumber, int messageNumber, int messageSize,
            bool isRequest, int responsePacketNumber = 0,
            bool isLastResponse = false, string optionalStatusOrErrorMsg = "")
        {
            SignatureByte = SIGNATURE_BYTE();
            InstanceNumber = instanceNumber;
            MessageNumber = messageNumber;
            IsRequest = isRequest;
            ResponsePacketNumber = responsePacketNumber;
            IsFinalResponsePacket = isLastResponse;
            MessageSize = messageSize;
            OptionalStatusOrErrorMessage256CharsMax = optionalStatusOrErrorMsg;
        }

        /// <summary>
        /// This value is written into every header built by either constructor.
        /// </summary>
        public static byte SIGNATURE_BYTE()
        {
            return 0x78;
        }

        /// <summary>
        /// Gives the unmanaged, marshalled size, which is the fixed length of every serialized
        /// header. It can differ from the managed size of the data.
        /// </summary>
        public static int GetHeaderDataSize()
        {
            return Marshal.SizeOf(typeof(PrintHelperPacketHeaderData));
        }

        public override string ToString()
        {
            string text;
            // A request summary leaves out the response packet number and final flag, which only
            // the response branch prints.
            if (data.IsRequest)
            {
                text = string.Format("RequestPacket: Msg#={0}, MsgSize={1}, FunctionName={2}",
                    data.MessageNumber, data.MessageSize,
                    data.FunctionName);
                // The status text is appended only when it is non-null and non-empty, so the
                // default "" adds nothing.
                if (!string.IsNullOrEmpty(OptionalStatusOrErrorMessage256CharsMax))
                    text += ", StatusOrError=" + OptionalStatusOrErrorMessage256CharsMax;
            }
            else
            {
                text = string.Format("ResponsePacket: Msg#={0}, MsgSize={1}, ResponsePkt#={2}, IsFinalResponsePkt={3}, FunctionName={4}",
                    data.MessageNumber, data.MessageSize,
                    data.ResponsePacketNumber, data.IsFinalResponsePacket, data.FunctionName);
                if (!string.IsNullOrEmpty(OptionalStatusOrErrorMessage256CharsMax))
                    text += ", StatusOrError=" + OptionalStatusOrErrorMessage256CharsMax;
            }

            return text;
        }

        #region Marshalling

        // Convert the object to a byte array.
        public byte[] ToByteArray()
        {
            int headerDataSize = GetHeaderDataSize();
            byte[] rgb = new byte[headerDataSize];

            IntPtr ptr = IntPtr.Zero;
            try
            {
                // Allocate some unmanaged memory for the header object, and write it to that location
                ptr = Marshal.AllocHGlobal(headerDataSize);
                // Lays the data out in unmanaged memory by its marshalling rules, so the bytes
                // copied out next are the serialized form.
                Marshal.StructureToPtr(data, ptr, true);

                // Copy the data from unmanaged memory into the byte array
                Marshal.Copy(ptr, rgb, 0, headerDataSize);
            }
            finally
            {
                // Free the unmanaged memory object
                Marshal.FreeHGlobal(ptr);
            }

            // The array length always equals GetHeaderDataSize.
            return rgb;
        }

        // Create an return a MessageHeader object from the passed In raw byte array
        public static PrintHelperPacketHeader NewFromByteArray(byte[] byteArray)
        {
            // The constructor sets the signature, but the data is replaced entirely by the
            // unmarshalled value below.
            PrintHelperPacketHeader header = new PrintHelperPacketHeader();
            int headerDataSize = PrintHelperPacketHeader.GetHeaderDataSize();
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // Allocate some unmanaged memory, and copies the byte array into that unmanaged memory.
                ptr = Marshal.AllocHGlobal(headerDataSize);
                // Only the first headerDataSize bytes are read, and any trailing bytes are
                // ignored. A shorter array makes Marshal.Copy throw before any data is built, and
                // the finally block still frees the buffer.
                Marshal.Copy(byteArray, 0, ptr, headerDataSize);

                header.data = (PrintHelperPacketHeaderData)Marshal.PtrToStructure(ptr, header.data.GetType());
            }
            finally
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so this is sound even if the
                // allocation itself threw.
                Marshal.FreeHGlobal(ptr);
            }
            return header;
        }

        #endregion
    }
}
