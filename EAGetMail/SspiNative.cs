using System;
using System.Runtime.InteropServices;

namespace EAGetMail
{
	/// <summary>
	/// secur32 SSPI interop for NTLM and SChannel (SSL/TLS); Windows only.
	/// The callers use two names for some constants and fields: both are declared.
	/// </summary>
	internal static class SspiNative
	{
		public const int NO_ERROR = 0;

		public const uint SEC_E_OK = 0;
		public const uint SEC_I_CONTINUE_NEEDED = 0x90312;
		public const uint SEC_I_COMPLETE_NEEDED = 0x90313;
		public const uint SEC_I_COMPLETE_AND_CONTINUE = 0x90314;
		public const uint SEC_I_INCOMPLETE_CREDENTIALS = 0x90320;
		public const uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318;

		public const uint SECBUFFER_VERSION = 0;
		public const uint SECBUFFER_EMPTY = 0;
		public const uint SECBUFFER_DATA = 1;
		public const uint SECBUFFER_TOKEN = 2;
		public const uint SECBUFFER_EXTRA = 5;
		public const uint SECBUFFER_STREAM_TRAILER = 6;
		public const uint SECBUFFER_STREAM_HEADER = 7;

		public const uint SECPKG_ATTR_STREAM_SIZES = 4;
		public const uint SECPKG_CRED_OUTBOUND = 2;
		public const uint SECURITY_NATIVE_DREP = 0x10;

		public const uint ISC_REQ_REPLAY_DETECT = 0x4;
		public const uint ISC_REQ_SEQUENCE_DETECT = 0x8;
		public const uint ISC_REQ_CONFIDENTIALITY = 0x10;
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

		// the second names of the same values
		public const uint Cs = SEC_E_OK;
		public const uint sw = SEC_I_CONTINUE_NEEDED;
		public const uint sy = SEC_I_COMPLETE_NEEDED;
		public const uint sx = SEC_I_COMPLETE_AND_CONTINUE;
		public static readonly uint sz = SEC_E_INCOMPLETE_MESSAGE; // not const: callers cast it to int
		public const uint ta = SEC_I_INCOMPLETE_CREDENTIALS;
		public const uint sg = SECPKG_CRED_OUTBOUND;
		public const uint tg = SECURITY_NATIVE_DREP;
		public const uint th = SECBUFFER_VERSION;
		public const uint tk = SECBUFFER_TOKEN;
		public const uint ti = SECBUFFER_EMPTY;
		public const uint tl = SECBUFFER_EXTRA;
		public const uint BZ = ISC_REQ_SEQUENCE_DETECT;
		public const uint tc = ISC_REQ_REPLAY_DETECT;
		public const uint td = ISC_REQ_CONFIDENTIALITY;
		public const uint te = ISC_REQ_EXTENDED_ERROR;
		public const uint Ac = ISC_REQ_ALLOCATE_MEMORY;
		public const uint tf = ISC_REQ_STREAM;
		public const string sd = UNISP_NAME;
		public const uint sp = SCHANNEL_CRED_VERSION;
		public const uint sr = SP_PROT_TLS1_CLIENT;
		public const uint sn = SP_PROT_TLS1_1_CLIENT;
		public const uint su = SP_PROT_TLS1_2_CLIENT;
		public const uint sk = SCH_CRED_NO_DEFAULT_CREDS;
		public const uint sl = SCH_CRED_MANUAL_CRED_VALIDATION;
		public const int tp = SEC_WINNT_AUTH_IDENTITY_UNICODE;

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

			public uint vc { get { return cbBuffer; } set { cbBuffer = value; } }
			public uint vd { get { return BufferType; } set { BufferType = value; } }
			public IntPtr ve { get { return pvBuffer; } set { pvBuffer = value; } }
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

			public uint vf { get { return ulVersion; } set { ulVersion = value; } }
			public uint vg { get { return cBuffers; } set { cBuffers = value; } }
			public IntPtr vh { get { return pBuffers; } set { pBuffers = value; } }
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
			public uint cbMaxToken;
			public IntPtr Name;
			public IntPtr Comment;

			public uint tv { get { return cbMaxToken; } }
		}

		/// <summary>
		/// SecPkgContext_StreamSizes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SecPkgContextStreamSizes
		{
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
			public uint UserLength;
			public IntPtr Domain;
			public uint DomainLength;
			public IntPtr Password;
			public uint PasswordLength;
			public uint Flags;

			public uint uy { get { return UserLength; } set { UserLength = value; } }
			public IntPtr uz { get { return Domain; } set { Domain = value; } }
			public uint va { get { return DomainLength; } set { DomainLength = value; } }
			public uint vb { get { return PasswordLength; } set { PasswordLength = value; } }
		}

		/// <summary>
		/// The credential and context of one NTLM login; never marshalled. The handles
		/// are passed by ref under both names, so each pair shares its place.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct NtlmCredentialHandle
		{
			[FieldOffset(0)] public SecurityHandle m_credHandle;
			[FieldOffset(0)] public SecurityHandle vn;
			[FieldOffset(16)] public SecurityHandle m_secCtxHandle;
			[FieldOffset(16)] public SecurityHandle vo;
			[FieldOffset(32)] public bool m_hasCredHandle;
			[FieldOffset(32)] public bool vl;
			[FieldOffset(33)] public bool m_hasContext;
			[FieldOffset(33)] public bool vm;
			[FieldOffset(34)] public bool m_isAuthenticated;
			[FieldOffset(34)] public bool vk;
		}

		/// <summary>
		/// SCHANNEL_CRED.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct LoginState
		{
			public uint un;
			public uint uo;
			public IntPtr up;
			public IntPtr hRootStore;
			public uint ur;
			public IntPtr us;
			public uint cSupportedAlgs;
			public IntPtr palgSupportedAlgs;
			public uint ut;
			public uint dwMinimumCipherStrength;
			public uint dwMaximumCipherStrength;
			public uint dwSessionLifespan;
			public uint ux;
			public uint dwCredFormat;

			public uint cbBuffer { get { return uo; } set { uo = value; } }
			public IntPtr pvBuffer { get { return up; } set { up = value; } }
		}

		[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
		public static extern int AcquireCredentialsHandleW(IntPtr principal, IntPtr package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFn, IntPtr getKeyArgument, ref SecurityHandle credential, IntPtr expiry);

		[DllImport("secur32.dll", CharSet = CharSet.Unicode)]
		public static extern int InitializeSecurityContextW(ref SecurityHandle credential, IntPtr context, IntPtr targetName, uint contextReq, uint reserved1, uint targetDataRep, IntPtr input, uint reserved2, ref SecurityHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

		[DllImport("secur32.dll")]
		public static extern int CompleteAuthToken(ref SecurityHandle context, IntPtr token);

		[DllImport("secur32.dll")]
		public static extern int DecryptMessage(ref SecurityHandle context, ref SecBufferDesc message, uint sequenceNo, ref uint qop);

		[DllImport("secur32.dll")]
		public static extern int EncryptMessage(ref SecurityHandle context, uint qop, ref SecBufferDesc message, uint sequenceNo);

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
