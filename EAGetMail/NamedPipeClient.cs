using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Net;
using System.ComponentModel;

namespace EAGetMail
{
	/// <summary>
	/// Client for one named-pipe connection that exchanges framed messages: a header of big-endian
	/// ints followed by a payload.
	/// </summary>
	internal class NamedPipeClient
	{

		[DllImport( "Kernel32.dll" , CharSet=CharSet.Ansi, SetLastError=true)]
        protected static extern IntPtr CreateFileA(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport( "Kernel32.dll" , CharSet=CharSet.Ansi, SetLastError=true)]
        protected static extern bool ReadFile(IntPtr file, IntPtr buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

		[DllImport( "Kernel32.dll" , CharSet=CharSet.Ansi, SetLastError=true)]
        protected static extern bool WriteFile(IntPtr file, IntPtr buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

		[DllImport( "Kernel32.dll" , CharSet=CharSet.Ansi, SetLastError=true)]
        protected static extern bool CloseHandle(IntPtr handle);
        
		[DllImport( "Kernel32.dll" , CharSet=CharSet.Ansi , SetLastError=true)]
        protected static extern bool WaitNamedPipeA(string pipeName, uint timeout);
        
        [DllImport("Kernel32.dll" , CharSet=CharSet.Ansi , SetLastError=true)]
        protected static extern bool SetNamedPipeHandleState(IntPtr pipe, ref uint mode, IntPtr maxCollectionCount, IntPtr collectDataTimeout);

        /// <summary>
        /// Starts as -1 (the invalid handle value), so Close before Connect does nothing.
        /// </summary>
        protected IntPtr pipeHandle = new IntPtr(-1);

        protected static String PipeName = "\\\\.\\pipe\\{CA70788E-5739-40f7-8CC7-AEB09FC482F0}";

        protected static IntPtr InvalidHandle = new IntPtr(-1);

        protected static uint CreationDisposition = 0X3;
        protected static uint GenericRead = 0x80000000;
        protected static uint GenericWrite = 0X40000000;

        protected static uint ErrorPipeBusy = 231;
        protected static uint PipeReadModeMessage = 0X00000002;
        protected static uint PipeWaitMode = 0X00000000;

        /// <summary>
        /// Size of the header ReadMessage expects: three 4-byte ints, Magic, Type and Size.
        /// </summary>
        protected static int HeaderSize = 12;

        public static int MagicValue = 61185;

		public struct PipeMessage
		{
			public PipeHeader header;
			public int cbSize;
			public string data; 
		}

        public struct PipeHeader
        {            
            public int Magic;
            public MessageKind Type;
            public int Size;
        }

		public enum MessageKind
		{
			None    = 0,
			Text    = 1,
			Binary  = 2,
			Command = 3,
			Reply   = 4,
			Complete = 5
		}

        public NamedPipeClient()
        {
        }


        /// <summary>
        /// Opens the pipe. It retries only while every pipe instance is busy. Any other open
        /// failure, or WaitNamedPipeA failing or running past 10000 ms, throws a Win32Exception
        /// carrying the last error.
        /// </summary>
        public void Connect()
        {
            uint dwMode;
            int lastErr;

            // Try to open a named pipe; wait for it, if necessary.

            while(true) 
            {

                pipeHandle = CreateFileA(PipeName,
                    GenericRead | GenericWrite,
                    0,			// no sharing
                    IntPtr.Zero, // default security attributes
                    CreationDisposition,
                    0,		// default attributes
                    IntPtr.Zero);	// no template file

                if( pipeHandle != InvalidHandle )
                {
                    break;
                }

                // if failed to connect, break it out.
                lastErr = SecureMailCrypto.GetLastError();
                // Only ERROR_PIPE_BUSY leads to a wait and retry; every other error ends the
                // attempt.
                if( lastErr != ErrorPipeBusy)
                {
                    throw new Win32Exception( lastErr );
                }

                // Wait a while, then try again to connect.
                if( WaitNamedPipeA( PipeName, 10000 ) == false )
                {
                    lastErr = SecureMailCrypto.GetLastError();
                    throw new Win32Exception( lastErr );
                }
            }

            // The pipe connected; change to message-read mode.
            dwMode = PipeReadModeMessage | PipeWaitMode;
            // Message-read mode makes each ReadFile return data from within one message.
            SetNamedPipeHandleState( 
                pipeHandle,    // pipe handle
                ref dwMode,  // new pipe mode
                IntPtr.Zero,     // don't set maximum bytes
                IntPtr.Zero);    // don't set maximum time
        
        }


        /// <summary>
        /// Reads the 12-byte header, then exactly Size payload bytes. The first 4 payload bytes are
        /// skipped and the rest is decoded with Encoding.Default. With Size 10, cbSize is 6 and the
        /// text comes from bytes 4 to 9. A Size below 4 gives a negative count, and GetString
        /// throws.
        /// </summary>
        public PipeMessage ReadMessage()
        {


            PipeMessage  Head = new PipeMessage();

            byte[] SendData = new byte[HeaderSize];
            ReadBytes(SendData, 0, HeaderSize);

            // the unmanaged memory to hold the struct.
            IntPtr ptrHeader = Marshal.AllocHGlobal( HeaderSize );

            // copy the struct to unmanaged memory.
            Marshal.Copy(SendData, 0, ptrHeader, HeaderSize);

            // read we want back from the unmanaged memory .
            int iCode = Marshal.ReadInt32(ptrHeader);
            int iRetCode = Marshal.ReadInt32(Incr(ptrHeader, 4));
            int iInLen = Marshal.ReadInt32(Incr(ptrHeader, 8));

            // The header ints arrive in network (big-endian) order.
            Head.header.Magic = IPAddress.NetworkToHostOrder(iCode);
            Head.header.Type = (MessageKind)IPAddress.NetworkToHostOrder(iRetCode);
            Head.header.Size = IPAddress.NetworkToHostOrder( iInLen );
            
            Marshal.FreeHGlobal( ptrHeader );

            SendData = new byte[Head.header.Size];
            ReadBytes( SendData, 0, Head.header.Size );

            Head.cbSize = Head.header.Size - 4;
            Head.data = Encoding.Default.GetString(SendData, 4, Head.cbSize);

            return Head;

        }

        /// <summary>
        /// Pointer arithmetic. ToInt32 is used only when IntPtr is 4 bytes, because it would
        /// overflow on a 64-bit address.
        /// </summary>
        static IntPtr Incr(IntPtr src, int ofs)
        {
            int iRet;
            if( Marshal.SizeOf(typeof(System.IntPtr)) == Marshal.SizeOf(typeof(System.Int32)) )
            {
                iRet = src.ToInt32() + ofs; return new IntPtr( iRet );
            }
            else
            {
                Int64 lRet; 
                lRet = src.ToInt64()+ ofs; return new IntPtr( lRet );
            }
        } // Incr


        /// <summary>
        /// Always stamps MagicValue over the caller's Magic. Sends a 16-byte big-endian header
        /// (Magic, Type, Size, cbSize), then the data in Encoding.Default. Size and cbSize are sent
        /// as given and are never derived from the data.
        /// </summary>
        public void WriteMessage(PipeMessage head)
        {


            head.header.Magic = MagicValue;

            int iMsgCode = IPAddress.HostToNetworkOrder( head.header.Magic );
            int iRetCode = IPAddress.HostToNetworkOrder( (int)head.header.Type);
            int iInSize = IPAddress.HostToNetworkOrder(head.header.Size);
            int sendSize = IPAddress.HostToNetworkOrder(head.cbSize);


            IntPtr ptrHeader = Marshal.AllocHGlobal(16);


            // copy from struct to the pre-allocated unmanaged memory
            Marshal.WriteInt32(ptrHeader, iMsgCode);
            Marshal.WriteInt32(Incr(ptrHeader, 4), iRetCode);
            Marshal.WriteInt32(Incr(ptrHeader, 8), iInSize);
            Marshal.WriteInt32(Incr(ptrHeader, 12), sendSize);

            // the managed sink to hold the content from unmanaged memory. 
            byte[] SendData = new byte[16];

            // copy from unmanaged memory to the managed sink.
            Marshal.Copy(ptrHeader, SendData, 0, 16);
            
            // free the pre-allocated unmanaged memory.
            Marshal.FreeHGlobal(ptrHeader);

            // convert the string parameter to bytes
            byte[] InputData = Encoding.Default.GetBytes( head.data );

            // Send message
            WriteBytes(SendData, 0, SendData.Length);
            WriteBytes(InputData, 0, InputData.Length);
        }

        /// <summary>
        /// Writes in pieces of at most 8194 bytes. For example, 20000 bytes go as 8194, 8194 and
        /// 3612. If a write reports zero bytes, a Win32Exception is thrown.
        /// </summary>
        public void  WriteBytes(byte[] arr, int iOffset, int iCount)
        {

            int iBytesWritten, iBytesRemain, iWriteLen;
            const int iMaxSend = 8194;


            iBytesRemain = iBytesWritten = iCount;

            uint dwMsgRetBytes = 0;

            iWriteLen = 0;
            while(iBytesRemain > 0)
            {
            
                // reset number of bytes had already written
                dwMsgRetBytes = 0;

                // if we can't send so long data in once, we need split the big blocks to 
                // small pieces.
                if(iBytesRemain > iMaxSend)
                    iWriteLen = iMaxSend;
                else
                    iWriteLen = iBytesRemain;

                // allocate unmanaged buffer in order to pass to the DLL
                IntPtr ptrByte = Marshal.AllocHGlobal(iWriteLen);
                // iBytesWritten keeps iCount, so iCount minus iBytesRemain is the number of bytes
                // already sent. Adding iOffset gives the source position.
                Marshal.Copy(arr, iOffset + iBytesWritten - iBytesRemain, ptrByte, iWriteLen);

                WriteFile(	pipeHandle,
                    ptrByte,
                    (uint)	iWriteLen,
                    ref	dwMsgRetBytes, 
                    IntPtr.Zero);

                // free the unmanaged memory.
                Marshal.FreeHGlobal(ptrByte);

                if( dwMsgRetBytes == 0 )
                {
                    throw new Win32Exception( SecureMailCrypto.GetLastError() );
                }

                // calcurate the remained data.
                iBytesRemain -= (int)dwMsgRetBytes;

            }
            
        }


        /// <summary>
        /// Loops until iCount bytes have arrived, asking each time only for the remainder. A read
        /// that returns zero bytes, such as when the server has closed the pipe, throws. The
        /// do-while makes one call even for iCount 0, and that call reads nothing and throws.
        /// </summary>
        public void ReadBytes(byte[] arr, int iOffset, int iCount)
        {
            uint dwMsgRetBytes;
            int iBytesRead = 0;
            do
            {
                dwMsgRetBytes = 0;
                uint	dwGetBufSize = (uint)(iCount-iBytesRead);
                IntPtr ptrByte = Marshal.AllocHGlobal( (int)dwGetBufSize );

                ReadFile( pipeHandle, ptrByte, dwGetBufSize, ref dwMsgRetBytes, IntPtr.Zero);

                // read fail. We did not read the full size of header as our  desire.
                if( dwMsgRetBytes == 0 )
                {
                    // free unmanaged resource;
                    Marshal.FreeHGlobal( ptrByte );
                    throw new Win32Exception( SecureMailCrypto.GetLastError() );
                }

                // store the retrieved bytes..
                Marshal.Copy( ptrByte, arr, iOffset + iBytesRead, (int) dwMsgRetBytes );

                // free unmanaged resource.
                Marshal.FreeHGlobal( ptrByte );

                iBytesRead += (int)dwMsgRetBytes;

            }while(iBytesRead < iCount);

        }


        /// <summary>
        /// The handle is reset after closing, so repeated calls close it only once.
        /// </summary>
        public void Close()
        {
            // close the pipe immediately.
            if(pipeHandle!=InvalidHandle)
            {
                CloseHandle(pipeHandle);
                pipeHandle=new IntPtr(-1);
            }
        }
    }
}
