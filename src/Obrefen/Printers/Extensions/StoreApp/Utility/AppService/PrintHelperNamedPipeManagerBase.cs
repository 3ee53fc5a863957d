using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation.Collections;
using Windows.Storage;
using Obrefen.Printers.Extensions.Common.Utility;
using BrabeVik.PrintHelper;

namespace Obrefen.Printers.Extensions.StoreApp.Utility.AppService
{
    /// <summary>
    /// Handles framing for the pipe. Each packet is a PrintHelperPacketHeader whose first byte is
    /// the signature, followed by MessageSize bytes of UTF-16 text.
    /// </summary>
    public class PrintHelperNamedPipeManagerBase
    {
        protected PipeStream _pipeStream = null;
        protected bool _lastPipeReadFailedDueToPipeClosed = false;

        /// <summary>
        /// Set by ClaimFirstAvailableInstanceNumberFromPool_MustCallFromMain. It is shared by every
        /// manager in the process.
        /// </summary>
        protected static int _instanceNumberStatic = 0;
        /// <summary>
        /// A named system mutex, so that all processes of the app claim instance slots one at a
        /// time.
        /// </summary>
        protected static Mutex _mutex = new Mutex(false, "{F4A889CB-906A-4504-B6CE-49C8B9F99BB4}");
        public static string PipeClosedMessage { get; } = "Pipe has closed.";
        private int messageNumber = 0;

        public static int GetInstanceNumber()
        {
            return _instanceNumberStatic;
        }

        public bool DidLastPipeReadFailDueToPipeClosed()
        {
            return _lastPipeReadFailedDueToPipeClosed;
        }

        public int GetNextMessageNumber()
        {
            // Thread-safe. The first call returns 1.
            return Interlocked.Increment(ref messageNumber);
        }

        public bool SentQuitMessage { get; set; } = false;

        protected ValueSetSerializer _valueSetSerializer = new ValueSetSerializer();
        protected readonly UnicodeEncoding _unicodeEncoding = new UnicodeEncoding();
        /// <summary>
        /// A client sends this exact string to ask this process to terminate.
        /// </summary>
        public string QuitMessageString { get; } = ">&%^__QUIT__^%&<"; // Client sends this message to termiante us

        public PrintHelperNamedPipeManagerBase()
        {
            // Not awaited. It runs the serializer's first, slow use off the calling thread.
            Task serializerWarmupCompletionCall = WarmUpDataContractSerializerInBackground();
        }

        // This static invocation is extrodinarily costly for 2 reasons
        // 1. It accesses a static field so there seems to be some serialization involved. It takes a lot longer to complete like this.
        // 2. It seems to be some kind of one-time initialization overhead.
        // Let's protect against this overhead affecting our main app by spinning this up in the background.
        public async Task<bool> WarmUpDataContractSerializerInBackground()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            await Task.Run(
                    () =>
                    {
                        _valueSetSerializer.SerializeValueSetToXmlString(new ValueSet());
                        // The Task.Run that is awaited already completes after this line, so the
                        // TaskCompletionSource only passes the value true along.
                        tcs.SetResult(true);
                    }
            ).ConfigureAwait(false);

            bool result = await tcs.Task.ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Returns instance number 1 when reusing the standalone instance. Otherwise it returns the
        /// first key from 2 to 15 that this process registers. If none is free, the result stays 1
        /// and an assert fires.
        /// </summary>
        public static int ClaimFirstAvailableInstanceNumberFromPool_MustCallFromMain(bool fReuseExistingStandaloneInstance = false)
        {
            _instanceNumberStatic = 1;
            bool succeeded = false;
            bool bHoldingMutex = false;
            try
            {
                // Waits up to the app service timeout, converted from seconds to ms. If the wait
                // times out or fails, the code continues without the mutex; an abandoned mutex is
                // held all the same.
                bHoldingMutex = _mutex.WaitOne(Common.Utility.AppServiceCommon.GetAppServiceTimeoutInSeconds() * 1000);
            }
            catch (AbandonedMutexException)
            {
                bHoldingMutex = true;
            }
            catch (Exception e)
            {
                ObrefenDebug.Unreachable("GetFirstAvailableInstanceNumberFromPool_MustCallFromMain() failed to acquire mutex, proceeding anway since risk is minimal: " + e.Message);
            }

            try
            {
                if (fReuseExistingStandaloneInstance)
                {
                    // In the case of "standalone" AirPrint only, we want to allow multiple client instances to connect to the same print task PPD\
                    // With Print Helper V1, it was quite simple. All the print task instances connected to and used the same PPD.
                    // Which was great, EXCEPT that we couldn't have multiple UWPs because not only did all the AirPrint extensions wind up on the same machine
                    // but all of the different connected printers "politely waited" just in case one of the previous printers was still holding the settings lock (semaphore).
                    // Now, we have one UWP per connected printer, but the print task engine on ARM devices wants to have a different instance for each client /connection
                    // So, we want to let the clients connect to the original instance with standalone UWP only. Previously, we also had a multi pipe mechanism for
                    // "concurrent print jobs" and we're going to implement it a bit cleaner this time.
                    // Concurrent print jobs (2 jobs sent in quick succession, each has 3 sub-jobs) is important for S6 and C30/ISG color product platforms.
                    // But this should be completely independent of multi-printer single-client. We can handle "Concurrent print jobs" more simply,
                    // efficiently and reliably in the PrintHelperPPDHandlerStubUWP if we can force the first client to always be HPAS instance 1. 
                    // (Which is the requirement we are discussing here and the next few lines only relate to.)
                    // This makes sense when we consider that 2 sets of duplex print jobs probably wind up as 6 sub-jobs anyway.
                    // The point is that the subjobs can be throttled in the PPD Handler for all concurrent print job scenarios rather than
                    // on a per-multipipe basis...
                    _instanceNumberStatic = 1;
                    // Key "1" is shared by every client in standalone mode. If another process
                    // registered it first, this activation is redirected there.
                    AppInstance appInstance = AppInstance.FindOrRegisterInstanceForKey(_instanceNumberStatic.ToString());
                    if (!appInstance.IsCurrentInstance)
                    {
                        // Released before redirecting, since this process may not get back to the
                        // release at the end.
                        if (bHoldingMutex)
                        {
                            _mutex.ReleaseMutex();
                            bHoldingMutex = false;
                        }

                        appInstance.RedirectActivationTo();

                        // Shouldn't be possible when using MessageOnly = true, but let something exit if it does happen
                        ObrefenDebug.Unreachable("RedirectActivationTo fallback - calling CoreApplication.Exit()");
                        CoreApplication.Exit();
                    }
                    succeeded = true;
                }
                else
                {
                    // Multi-instance mode is the default, and in this mode we have printer-per-instance:
                    for (int n = 2; n <= 15; n++)
                    {
                        // FindOrRegisterInstanceForKey registers this process for key n when the
                        // key is free. IsCurrentInstance is true only when that happens.
                        AppInstance appInstance = AppInstance.FindOrRegisterInstanceForKey(n.ToString());
                        if (appInstance.IsCurrentInstance)
                        {
                            _instanceNumberStatic = n;
                            succeeded = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ObrefenDebug.Assert(succeeded, "An error occurred while calling AppInstance.FindOrRegisterInstanceForKey(): " + e.Message);
            }
            try
            {
                // Runs on every path, so the slot mutex is released even after an exception.
                if (bHoldingMutex)
                {
                    _mutex.ReleaseMutex();
                    bHoldingMutex = false;
                }
            }
            catch (Exception e)
            {
                ObrefenDebug.Assert(succeeded, "An error occurred while calling _mutex.ReleaseMutex: " + e.Message);
            }

            ObrefenDebug.Assert(succeeded, "Exceeded the hardcoded limit of 15 multiple instances, or an error occurred.");
            return _instanceNumberStatic;
        }

        public ValueSet DeserializeValueSetFromXmlString(string serializedValueSet)
        {
            return this._valueSetSerializer.DeserializeValueSetFromXmlString(serializedValueSet);
        }

        public bool IsPipeConnected()
        {
            return _pipeStream != null && _pipeStream.IsConnected;
        }

        // Blocks until message received. fef messageNumberExpectedOptional = -1, the current messsage number is not validaed when synchonously waiting.
        public (ValueSet messageValueSet, PrintHelperPacketHeader packetHeader) WaitForAndReadMessageValueSet(int messageNumberExpectedOptional = -1)
        {

            (string messageString, PrintHelperPacketHeader packetHeader) = WaitForAndReadMessageString(messageNumberExpectedOptional);

            ValueSet deserializedResponse = null;
            if(messageString == null)
            {
                return (null, packetHeader);
            }

            try
            {
                deserializedResponse = this._valueSetSerializer.DeserializeValueSetFromXmlString(messageString);
            }
            catch (Exception e)
            {
                ObrefenDebug.Unreachable("DeserializeValueSetFromXmlString() failed: " + e.Message + ".");
                throw;
            }

            return (deserializedResponse, packetHeader);
        }

        // Blocks until message received.
        public (string messageString, PrintHelperPacketHeader packetHeader) WaitForAndReadMessageString(int messageNumberExpectedOptional = -1)
        {
            (byte[] messageBytesAcquired, PrintHelperPacketHeader packetHeader) = WaitForAndReadMessageBytes();

            // -1 turns off the number check, and a closed pipe (no bytes) has no number to check. A
            // mismatch throws rather than returning another message's reply.
            if (messageNumberExpectedOptional == -1 || messageBytesAcquired == null || messageNumberExpectedOptional == packetHeader.MessageNumber)
            {
                if (messageBytesAcquired != null)
                {
                    // UTF-16, matching the encoding used by SendMessageString.
                    return (_unicodeEncoding.GetString(messageBytesAcquired), packetHeader);
                }
                return (null, packetHeader);
            }

            throw new ApplicationException($"WaitForAndReadMessageBytes() expected response for message# '{messageNumberExpectedOptional}' but found '{packetHeader.MessageNumber}'.");
        }

        // Blocks until message received.
        public (byte[] bytesAcquired, PrintHelperPacketHeader packetHeader) WaitForAndReadMessageBytes()
        {
            byte[] messageBytesAcquired = null;
            int byteRead = 0;
            if (_pipeStream == null)
            {
                _lastPipeReadFailedDueToPipeClosed = true;
                throw new ApplicationException($"The named pipe was nulll when called to wait for a message.");
            }

            byteRead = this._pipeStream.ReadByte();  // Blocks until the pipe is connected or the other enpoint closes it.
            // A return of -1 means end of stream, so the peer has closed. This is reported as a
            // header carrying PipeClosedMessage instead of an exception.
            if (byteRead == -1)   // "-1" means, "The value of the ReadByte property is -1,if  no more bytes are available." We're likley to see this when the UWP has stopped.
            {
                _lastPipeReadFailedDueToPipeClosed = true;
                PrintHelperPacketHeader packetHeaderForFailure = new PrintHelperPacketHeader
                {
                    OptionalStatusOrErrorMessage256CharsMax = PipeClosedMessage
                };

                return (null, packetHeaderForFailure);
            }
            else if (byteRead != PrintHelperPacketHeader.SIGNATURE_BYTE()) // At this point, we should have a header
            {
                throw new ApplicationException($"PrintHelperNamedPipe WaitForAndReadBytes(): A data block started with '{byteRead.ToString("x")}' rather than the expected header byte, '{PrintHelperPacketHeader.SIGNATURE_BYTE().ToString("x")}'.");
            }

            // We have a header. Look at its size:
            int headerSize = PrintHelperPacketHeader.GetHeaderDataSize();
            byte[] headerBytesAcquired = new byte[headerSize];
            headerBytesAcquired[0] = (byte)byteRead;
            // Example: with a header size of N, the signature byte is already read, so N - 1 bytes
            // remain, stored from offset 1.
            int bytesToRead = headerSize - 1; // We already read one byte so we can increment for it here and now.
            // A single Read may return fewer bytes than asked for, so it is repeated until all have
            // arrived; only a pipe that closes first leaves the read short, which throws.
            int bytesActuallyRead = 0;
            int bytesReadNow;
            while (bytesActuallyRead < bytesToRead && (bytesReadNow = this._pipeStream.Read(headerBytesAcquired, 1 + bytesActuallyRead, bytesToRead - bytesActuallyRead)) > 0)
            {
                bytesActuallyRead += bytesReadNow;
            }
            if (bytesActuallyRead != bytesToRead)
            {
                throw new ApplicationException($"PrintHelperNamedPipe WaitForAndReadMessageBytes(): Error: Only read {bytesActuallyRead} out of {bytesToRead} expected bytes before the pipe closed.");
            }

            PrintHelperPacketHeader packetHeaderAcquired = PrintHelperPacketHeader.NewFromByteArray(headerBytesAcquired);
            messageBytesAcquired = new byte[packetHeaderAcquired.MessageSize];
            if (!this._pipeStream.IsConnected)
            {
                throw new ApplicationException($"PrintHelperNamedPipe WaitForAndReadMessageBytes(): Error: Pipe is not connected! (This should never occur.)");
            }

            // The body is read the same way as the header.
            bytesActuallyRead = 0;
            while (bytesActuallyRead < packetHeaderAcquired.MessageSize && (bytesReadNow = this._pipeStream.Read(messageBytesAcquired, bytesActuallyRead, packetHeaderAcquired.MessageSize - bytesActuallyRead)) > 0)
            {
                bytesActuallyRead += bytesReadNow;
            }
            if (bytesActuallyRead != packetHeaderAcquired.MessageSize)
            {
                throw new ApplicationException($"PrintHelperNamedPipe WaitForAndReadMessageBytes(): Error: Only read {bytesActuallyRead} out of {packetHeaderAcquired.MessageSize} expected bytes before the pipe closed.");
            }

            Logging.LogFlow3($"[PrtHlp] Reading: {packetHeaderAcquired.ToString()} for instance {_instanceNumberStatic}");
            return (messageBytesAcquired, packetHeaderAcquired);
        }

        public void SendMessageValueSet(PrintHelperPacketHeader printHelperPacketHeader, ValueSet valueSet)
        {
            string responseAsString = this._valueSetSerializer.SerializeValueSetToXmlString(valueSet);
            SendMessageString(printHelperPacketHeader, responseAsString);
            return;
        }

        public void SendMessageString(PrintHelperPacketHeader printHelperPacketHeader, string message)
        {
            byte[] bytesToWrite = this._unicodeEncoding.GetBytes(message);
            WriteBytes(printHelperPacketHeader, bytesToWrite);
            return;
        }

        /// <summary>
        /// Builds the header and body into a single buffer so the packet goes out in one Write.
        /// </summary>
        public void WriteBytes(PrintHelperPacketHeader printHelperPacketHeader, byte[] message)
        {
            int messageLength = message.Length;
            // The size limit is 16777215 bytes (0xFFFFFF), since the header holds the size in 24
            // bits.
            if (messageLength > (0x00FFFFFF))  // 24-bit
            {
                throw new ApplicationException($"WriteBytesAndWait() Error: Named pipe message exceeds 0xFFFFFF byte sanulimit: {messageLength}");
            }

            int headerLength = PrintHelperPacketHeader.GetHeaderDataSize();
            int totalLength = headerLength + messageLength;
            // The size must be set before ToByteArray so the serialized header carries the body
            // length.
            printHelperPacketHeader.MessageSize = messageLength;
            byte[] headerBytes = printHelperPacketHeader.ToByteArray();

            byte[] packetBytesToSend = new byte[totalLength];
            headerBytes.CopyTo(packetBytesToSend, 0);
            message.CopyTo(packetBytesToSend, headerLength);

            if (!_pipeStream.IsConnected)
            {
                throw new ApplicationException($"PrintHelperNamedPipe WriteBytesAndWait): Error: Pipe is not connected! (This should not normally occur.)");
            }

            Logging.LogFlow3($"[PrtHlp] Writing: {printHelperPacketHeader.ToString()} for instance {_instanceNumberStatic}");
            _pipeStream.Write(packetBytesToSend, 0, packetBytesToSend.Length);
            // Flush pushes the packet to the peer before the method returns.
            _pipeStream.Flush();
        }
    }
}
