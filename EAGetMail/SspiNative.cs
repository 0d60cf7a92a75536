/*
 * Declares the secur32 SSPI functions, constants and structures used for NTLM logins and SChannel
 * SSL/TLS. Credentials come from AcquireCredentialsHandleW. InitializeSecurityContextW is then
 * called repeatedly, each call taking the server's token and producing the next one, until it
 * returns SEC_E_OK. After a TLS handshake, QueryContextAttributes gives the stream sizes that
 * EncryptMessage and DecryptMessage work within. Each StructLayout struct must keep the native
 * field order, and its IntPtr fields make the layout follow the process's pointer size.
 */
using System;
using System.Runtime.InteropServices;

namespace EAGetMail
{
	/// <summary>
	/// secur32 SSPI interop for NTLM and SChannel (SSL/TLS); Windows only.
	/// </summary>
	internal static class SspiNative
	{
		public const int NO_ERROR = 0;

		public const uint SEC_E_OK = 0;
		/// <summary>
		/// These SEC_I codes fit in int. CONTINUE_NEEDED means the output token must be sent and
		/// InitializeSecurityContextW called again with the reply; COMPLETE_NEEDED means
		/// CompleteAuthToken runs first.
		/// </summary>
		public const uint SEC_I_CONTINUE_NEEDED = 0x90312;
		public const uint SEC_I_COMPLETE_NEEDED = 0x90313;
		public const uint SEC_I_COMPLETE_AND_CONTINUE = 0x90314;
		public const uint SEC_I_INCOMPLETE_CREDENTIALS = 0x90320;
		/// <summary>
		/// This value exceeds int.MaxValue, so a const would need an unchecked cast. The runtime
		/// cast of a readonly field yields the negative HRESULT that the functions return.
		/// </summary>
		public static readonly uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318; // not const: callers cast it to int

		public const uint SECBUFFER_VERSION = 0;
		public const uint SECBUFFER_EMPTY = 0;
		public const uint SECBUFFER_DATA = 1;
		public const uint SECBUFFER_TOKEN = 2;
		/// <summary>
		/// An EXTRA buffer marks received bytes beyond the current record; those bytes must be
		/// passed into the next call.
		/// </summary>
		public const uint SECBUFFER_EXTRA = 5;
		public const uint SECBUFFER_STREAM_TRAILER = 6;
		public const uint SECBUFFER_STREAM_HEADER = 7;

		public const uint SECPKG_ATTR_STREAM_SIZES = 4;
		public const uint SECPKG_CRED_OUTBOUND = 2;
		public const uint SECURITY_NATIVE_DREP = 0x10;

		public const uint ISC_REQ_REPLAY_DETECT = 0x4;
		public const uint ISC_REQ_SEQUENCE_DETECT = 0x8;
		public const uint ISC_REQ_CONFIDENTIALITY = 0x10;
		/// <summary>
		/// With ALLOCATE_MEMORY, the package allocates the output token, which is released with
		/// FreeContextBuffer.
		/// </summary>
		public const uint ISC_REQ_ALLOCATE_MEMORY = 0x100;
		public const uint ISC_REQ_EXTENDED_ERROR = 0x4000;
		public const uint ISC_REQ_STREAM = 0x8000;

		public const string UNISP_NAME = "Microsoft Unified Security Protocol Provider";
		public const uint SCHANNEL_CRED_VERSION = 4;
		public const uint SP_PROT_TLS1_CLIENT = 0x80;
		public const uint SP_PROT_TLS1_1_CLIENT = 0x200;
		public const uint SP_PROT_TLS1_2_CLIENT = 0x800;
		public const uint SCH_CRED_MANUAL_CRED_VALIDATION = 0x8;
		public const uint SCH_CRED_NO_DEFAULT_CREDS = 0x10;

		public const int SEC_WINNT_AUTH_IDENTITY_ANSI = 1;
		public const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

		/// <summary>
		/// CredHandle / CtxtHandle.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecurityHandle
		{
			public IntPtr dwLower;
			public IntPtr dwUpper;
		}

		/// <summary>
		/// SecBuffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecBuffer
		{
			public uint cbBuffer;
			public uint BufferType;
			public IntPtr pvBuffer;
		}

		/// <summary>
		/// SecBufferDesc.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecBufferDesc
		{
			public uint ulVersion;
			public uint cBuffers;
			public IntPtr pBuffers;
		}

		/// <summary>
		/// SecPkgInfoW.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecPkgInfo
		{
			public uint fCapabilities;
			public ushort wVersion;
			public ushort wRPCID;
			/// <summary>
			/// cbMaxToken is the largest token the package emits, so it is the size to allocate for
			/// a token buffer.
			/// </summary>
			public uint cbMaxToken;
			public IntPtr Name;
			public IntPtr Comment;
		}

		/// <summary>
		/// SecPkgContext_StreamSizes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecPkgContextStreamSizes
		{
			/// <summary>
			/// One TLS record needs cbHeader plus cbMaximumMessage plus cbTrailer bytes. Plaintext
			/// longer than cbMaximumMessage must be split across several EncryptMessage calls.
			/// </summary>
			public uint cbHeader;
			public uint cbTrailer;
			public uint cbMaximumMessage;
			public uint cBuffers;
			public uint cbBlockSize;
		}

		/// <summary>
		/// SEC_WINNT_AUTH_IDENTITY.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct AuthIdentity
		{
			public IntPtr User;
			/// <summary>
			/// Lengths count characters without the terminator. Flags tells whether the strings are
			/// ANSI or Unicode.
			/// </summary>
			public uint UserLength;
			public IntPtr Domain;
			public uint DomainLength;
			public IntPtr Password;
			public uint PasswordLength;
			public uint Flags;
		}

		/// <summary>
		/// The credential and context of one NTLM login; never marshalled.
		/// </summary>
		public struct NtlmCredentialHandle
		{
			public SecurityHandle m_credHandle;
			public SecurityHandle m_secCtxHandle;
			/// <summary>
			/// The flags tell which handles were created and so still need FreeCredentialsHandle or
			/// DeleteSecurityContext.
			/// </summary>
			public bool m_hasCredHandle;
			public bool m_hasContext;
			public bool m_isAuthenticated;
		}

		/// <summary>
		/// SCHANNEL_CRED.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct LoginState
		{
			public uint dwVersion;
			public uint cCreds;
			public IntPtr paCred;
			public IntPtr hRootStore;
			public uint cMappers;
			public IntPtr aphMappers;
			public uint cSupportedAlgs;
			public IntPtr palgSupportedAlgs;
			/// <summary>
			/// grbitEnabledProtocols is an OR of SP_PROT values; dwVersion must be
			/// SCHANNEL_CRED_VERSION.
			/// </summary>
			public uint grbitEnabledProtocols;
			public uint dwMinimumCipherStrength;
			public uint dwMaximumCipherStrength;
			public uint dwSessionLifespan;
			public uint dwFlags;
			public uint dwCredFormat;
		}

		[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
		public static extern int AcquireCredentialsHandleW(IntPtr principal, IntPtr package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFn, IntPtr getKeyArgument, ref SecurityHandle credential, IntPtr expiry);

		/// <summary>
		/// context is zero on the first call and points to the previous call's handle afterwards.
		/// input and output point to SecBufferDesc structures.
		/// </summary>
		[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
		public static extern int InitializeSecurityContextW(ref SecurityHandle credential, IntPtr context, IntPtr targetName, uint contextReq, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

		[DllImport("secur32.dll")]
		public static extern int CompleteAuthToken(ref SecurityHandle context, IntPtr token);

		[DllImport("secur32.dll")]
		public static extern int DecryptMessage(ref SecurityHandle context, ref SecBufferDesc message, uint sequenceNo, ref uint qop);

		[DllImport("secur32.dll")]
		public static extern int EncryptMessage(ref SecurityHandle context, uint qop, ref SecBufferDesc message, uint sequenceNo);

		/// <summary>
		/// buffer must point to memory shaped as the attribute's structure, such as
		/// SecPkgContextStreamSizes for SECPKG_ATTR_STREAM_SIZES.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		public static extern int QueryContextAttributes(ref SecurityHandle context, uint attribute, IntPtr buffer);

		[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
		public static extern int QuerySecurityPackageInfoW(IntPtr packageName, ref IntPtr packageInfo);

		[DllImport("secur32.dll")]
		public static extern int FreeContextBuffer(IntPtr buffer);

		[DllImport("secur32.dll")]
		public static extern int DeleteSecurityContext(ref SecurityHandle context);

		[DllImport("secur32.dll")]
		public static extern int FreeCredentialsHandle(ref SecurityHandle credential);
	}
}
