/*
 * Wraps the Windows CryptoAPI (crypt32.dll and advapi32.dll) through P/Invoke to hash data, sign
 * and encrypt content, verify opaque and detached signatures on a Mail, and decrypt enveloped
 * messages. Most native calls follow a two-call pattern: the first call passes a null output
 * buffer to learn the size, and the second fills HGlobal memory of that size, which is then copied
 * into a managed array and freed. After a signature is verified or a message is decrypted, the
 * recovered inner message gets a block of selected outer headers it lacks placed in front of it.
 * The static methods keep no state between calls. DecryptEnvelope,
 * VerifyOpaqueSignatureWithCallback and VerifyDetachedSignatureWithCallback pass instance methods
 * to native code as callbacks, and those callbacks write into this object's fields, so one
 * instance should serve one such call at a time.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EAGetMail
{
    /// <summary>
    /// Holds the native declarations, constants and marshaling structs together with the helper
    /// methods that use them; instances exist only so that the callback-based methods have fields
    /// the callbacks can fill.
    /// </summary>
    internal class SecureMailCrypto
    {
        #region Constant

        /// <summary>
        /// Flag and encoding values passed straight to native calls; only the two encoding values
        /// and the message-parameter values are used by the methods in this class.
        /// </summary>
        public static readonly uint CryptSilentFlag = 1;
        public static readonly uint CryptNewKeysetFlag = 2;
        public static readonly uint CRYPT_MACHINE_KEYSET = 0x00000020;
        public static readonly uint CRYPT_USER_KEYSET = 0x00001000;
        public static readonly uint ReadOnlyFlag = 1;
        public static readonly uint WriteOnlyFlag = 2;
        /// <summary>
        /// Pkcs7AsnEncoding and X509AsnEncoding are always ORed together wherever an encoding type
        /// is set below, covering both the message and the certificate encoding.
        /// </summary>
        public static readonly uint X509AsnEncoding = 0x00000001;
        public static readonly uint Pkcs7AsnEncoding = 0x00010000;
        /// <summary>
        /// A dotted object identifier string; the signing and encryption methods take their
        /// algorithm OID as a parameter instead of reading this field.
        /// </summary>
        public static string Md5Oid = "1.2.840.113549.2.5";
        /// <summary>
        /// Error codes in HRESULT form; CryptENoSigner is what DecryptEnvelope throws when no
        /// recipient entry matches a usable certificate.
        /// </summary>
        public static readonly uint CryptENotFound = 0x80091004;
        public static readonly uint CryptENoSigner = 0x8009100C;
        /// <summary>
        /// Parameter selectors for CryptMsgGetParam in DecryptEnvelope: CertCountParam yields a
        /// 32-bit count, and CertParam yields one entry per index that is handed to
        /// Certificate.FindCertId.
        /// </summary>
        public static readonly uint CertCountParam = 17;
        public static readonly uint CertParam = 19;
        /// <summary>
        /// Control type for CryptMsgControl that makes the message decrypt, using a
        /// DecryptControlPara built from the recipient index and the private key handle.
        /// </summary>
        public static readonly uint DecryptControl = 2;

        #endregion

        #region Structures

        /// <summary>
        /// Size-plus-pointer blob that PFXImportCertStore takes by reference; Size is a count of
        /// bytes starting at Data.
        /// </summary>
        public struct DataBlob
        {
            public uint Size;
            public IntPtr Data;
        }

        /// <summary>
        /// Same shape as DataBlob but with a signed size; used for encoded fields inside
        /// certificate structures and for algorithm parameters, which the sign and encrypt methods
        /// leave at zero size and a null pointer.
        /// </summary>
        public struct ContentBuffer
        {
            public int Size;
            public IntPtr Data;
        }

        /// <summary>
        /// Encoded bit string; UnusedBits counts the padding bits in the last byte of Bits.
        /// </summary>
        public struct BitString
        {
            public int UnusedBits;
            public IntPtr Bits;
            public uint BitCount;
        }

        /// <summary>
        /// Algorithm OID and its parameters; with default struct marshaling the ObjectId string
        /// goes to native code as a pointer to an ANSI string, which is the form an OID string
        /// takes there.
        /// </summary>
        public struct AlgorithmIdentifier
        {
            public string ObjectId;
            public ContentBuffer Parameters;
        }

        /// <summary>
        /// 64-bit file time split into two 32-bit halves, low half first, as the native structure
        /// lays it out.
        /// </summary>
        public struct FileTime
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }

        /// <summary>
        /// Sequential layout mirroring a native extension list; the fields have to stay in this
        /// order because native code reads them by offset.
        /// </summary>
        public struct ExtensionList
        {
            public uint Count;
            public IntPtr Entries;
            public uint Flags;
            public IntPtr ReservedA;
            public IntPtr ReservedB;
        }

        /// <summary>
        /// Algorithm identifier plus key bits, nested by value inside CertificateInfo.
        /// </summary>
        public struct PublicKeyInfo
        {
            public AlgorithmIdentifier Algorithm;
            public BitString PublicKey;
        }

        /// <summary>
        /// Field-for-field mirror of a native certificate info structure; adding, removing or
        /// reordering fields would shift every offset after the change.
        /// </summary>
        public struct CertificateInfo
        {
            public uint Version;
            public ContentBuffer SerialNumber;
            public AlgorithmIdentifier SignatureAlgorithm;
            public ContentBuffer Issuer;
            public FileTime NotBefore;
            public FileTime NotAfter;
            public ContentBuffer Subject;
            public PublicKeyInfo SubjectPublicKeyInfo;
            public BitString IssuerUniqueId;
            public BitString SubjectUniqueId;
            public uint ExtensionCount;
            public IntPtr Extensions;
        }

        /// <summary>
        /// Key provider information; the container and provider names are raw pointers and are not
        /// marshaled as strings.
        /// </summary>
        public struct KeyProvInfo
        {
            public IntPtr ContainerName;
            public IntPtr ProviderName;
            public uint ProviderType;
            public uint Flags;
            public uint ParamCount;
            public IntPtr ParamArray;
            public uint KeySpec;
        }

        /// <summary>
        /// Certificate identifier pointer with its byte size.
        /// </summary>
        public struct RecipientKeyInfo
        {
            public IntPtr CertId;
            public uint CertIdSize;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Parameters for the DecryptControl message control; DecryptEnvelope fills KeySpec and
        /// CryptProvider from CryptAcquireCertificatePrivateKey and sets RecipientIndex to the
        /// matching recipient index.
        /// </summary>
        public struct DecryptControlPara
        {
            public uint cbSize;
            public IntPtr CryptProvider;
            public uint KeySpec;
            public uint RecipientIndex;
        }

        /// <summary>
        /// Verify parameters with the signer lookup as a raw pointer; the static verifiers set it
        /// to zero so that native code looks up the signer certificate itself.
        /// </summary>
        public struct VerifyMessagePara
        {
            public uint cbSize;
            public uint EncodingType;
            public IntPtr CryptProvider;
            public IntPtr GetSignerCertificate;
            public IntPtr GetArgument;
        }

        /// <summary>
        /// Same layout as VerifyMessagePara, except that GetSignerCertificate holds a delegate,
        /// which is marshaled as a function pointer so native code can call back into managed code
        /// during verification.
        /// </summary>
        public struct VerifyMessageParaWithCallback
        {
            public uint cbSize;
            public uint EncodingType;
            public IntPtr CryptProvider;
            public SignerCertificateCallback GetSignerCertificate;
            public IntPtr GetArgument;
        }

        /// <summary>
        /// Sign parameters; SignMessage sets the cert, hash OID, a one-element cert array and zero
        /// counts for attributes, and leaves the trailing reserved fields at their defaults.
        /// </summary>
        public struct SignMessagePara
        {
            public uint cbSize;
            public uint EncodingType;
            public IntPtr SigningCertificate;
            public AlgorithmIdentifier HashAlgorithm;
            public IntPtr HashAuxInfo;
            public uint CertCount;
            public IntPtr CertArray;
            public uint AuthAttrCount;
            public IntPtr AuthAttrs;
            public uint UnauthAttrCount;
            public IntPtr UnauthAttrs;
            public uint Flags;
            public IntPtr InnerContentType;
            public uint ReservedC;
            public uint ReservedD;
            public AlgorithmIdentifier ReservedE;
            public IntPtr ReservedF;
        }

        /// <summary>
        /// Encrypt parameters; EncryptMessage sets the content encryption OID from its argument and
        /// zeroes the flags, the inner content type and the auxiliary info.
        /// </summary>
        public struct EncryptMessagePara
        {
            public uint cbSize;
            public uint EncodingType;
            public IntPtr CryptProvider;
            public AlgorithmIdentifier ContentEncryption;
            public IntPtr AuxInfo;
            public uint Flags;
            public uint InnerContentType;
        }

        /// <summary>
        /// Decrypt parameters naming the certificate stores searched for the recipient's private
        /// key; DecryptMessage always passes exactly one store.
        /// </summary>
        public struct DecryptMessagePara
        {
            public uint cbSize;
            public uint EncodingType;
            public uint CertStoreCount;
            public IntPtr CertStoreArray;
            public uint Flags;
        }

        /// <summary>
        /// Streaming decode setup for CryptMsgOpenToDecode: ContentSize is the total input length,
        /// and Callback receives the decoded bytes in chunks.
        /// </summary>
        public struct StreamInfo
        {
            public int ContentSize;
            public StreamOutputCallback Callback;
            public IntPtr Argument;
        }
        #endregion

        #region Function

        /// <summary>
        /// Property get and set on a certificate context; the get follows the same null-buffer size
        /// query pattern as the other calls.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext,
            uint dwPropId,
            IntPtr pvData,
            ref uint pcbData);
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext,
            uint dwPropId,
            uint dwFlags,
            IntPtr pvData);

        /// <summary>
        /// Imports a PFX blob into a temporary store; the password is passed as a raw pointer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr PFXImportCertStore(
            ref DataBlob pPFX,
            IntPtr password,
            uint dwFlags
        );

        /// <summary>
        /// Closes a store opened by CertOpenStore or PFXImportCertStore; DecryptMessage calls it
        /// only for a store it opened itself.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCloseStore(
            IntPtr hCertStore,
            uint dwFlags
        );

        /// <summary>
        /// Certificate context lifetime calls: each context obtained from find, create or duplicate
        /// must be released with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(
            uint dwCertEncodingType,
            IntPtr pbCertEncoded,
            uint cbCertEncoded);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            uint dwFindFlags,
            uint dwFindType,
            IntPtr pvFindPara,
            IntPtr pPrevCertCntxt);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertFreeCertificateContext(
            IntPtr pCertContext);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertDuplicateCertificateContext(
            IntPtr pCertContext);

        /// <summary>
        /// The store provider is passed as an IntPtr, so it can be either a small predefined
        /// provider value or a pointer to a string.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            IntPtr lpszStoreProvider,
            uint dwMsgAndCertEncodingType,
            IntPtr hCryptProv,
            uint dwFlags,
            IntPtr pvPara);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertAddCertificateContextToStore(
            IntPtr hCertStore,
            IntPtr pCertContext,
            uint dwAddDisposition,
            ref IntPtr ppStoreContext);

        /// <summary>
        /// Signs the given buffers; the pointer and length arrays must have cToBeSigned entries
        /// each. Passing IntPtr.Zero as pbSignedBlob only returns the required size.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignMessage(
          ref SignMessagePara pSignPara,
          bool fDetachedSignature,
          uint cToBeSigned, 
          IntPtr[] rgpbToBeSigned, 
          uint[] rgcbToBeSigned,
          IntPtr pbSignedBlob, 
          ref uint pcbSignedBlob);

        /// <summary>
        /// Encrypts one buffer for an array of recipient certificate contexts; a null output
        /// pointer returns the required size in pcbEncryptedBlob.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncryptMessage(
          ref EncryptMessagePara pEncryptPara,
          uint cRecipientCert,
          IntPtr[] rgpRecipientCert,
          IntPtr pbToBeEncrypted,
          uint cbToBeEncrypted, 
          IntPtr pbEncryptedBlob,
          ref uint pcbEncryptedBlob);

        /// <summary>
        /// Decrypts a whole enveloped blob in one call, looking up the private key through the
        /// stores in pDecryptPara.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecryptMessage(
            ref DecryptMessagePara pDecryptPara,
            IntPtr pbEncryptedBlob,
            uint cbEncryptedBlob,
            IntPtr pbDecrypted,
            ref uint pcbDecrypted,
            IntPtr ppXchgCert
            );

        /// <summary>
        /// Two overloads with identical native arguments that differ only in the parameter struct,
        /// so the signer lookup can be either native code or a managed callback.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(
            ref VerifyMessagePara pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbSignedBlob,
            uint cbSignedBlob,
            IntPtr pbDecoded,
            ref uint pcbDecoded,
            ref IntPtr ppSignerCert
        );

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(
            ref VerifyMessageParaWithCallback pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbSignedBlob,
            uint cbSignedBlob,
            IntPtr pbDecoded,
            ref uint pcbDecoded,
            ref IntPtr ppSignerCert
        );

        /// <summary>
        /// Verifies a detached signature; rgpbToBeSigned and rgcbToBeSigned point to native arrays
        /// of data pointers and 32-bit lengths, built by hand by the detached verifiers.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(
            ref VerifyMessagePara pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbDetachedSignBlob,
            uint cbDetachedSignBlob,
            uint cToBeSigned,
            IntPtr rgpbToBeSigned,
            IntPtr rgcbToBeSigned,
            ref IntPtr ppSignerCert);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(
            ref VerifyMessageParaWithCallback pVerifyPara,
            uint dwSignerIndex,
            IntPtr pbDetachedSignBlob,
            uint cbDetachedSignBlob,
            uint cToBeSigned,
            IntPtr rgpbToBeSigned,
            IntPtr rgcbToBeSigned,
            ref IntPtr ppSignerCert);

        /// <summary>
        /// The ANSI entry point is bound explicitly, so the container and provider name strings are
        /// marshaled as ANSI.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool CryptAcquireContextA(
            ref IntPtr hProv,
            string pszContainer,
            string pszProv,
            uint dwProvType,
            uint dwFlags
        );
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool CryptReleaseContext(
            IntPtr hProv,
            uint dwFlags
        );
        
        /// <summary>
        /// Generic encode and decode of ASN.1 structures, with the structure type passed as a
        /// pointer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncodeObject(
          uint dwCertEncodingType,
          IntPtr lpszStructureType,
          IntPtr pvStructInfo,
          IntPtr pbEncoded,
          ref uint pcbEncoded);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecodeObject(
            uint dwCertEncodingType,
            IntPtr lpszStructureType,
            IntPtr pbEncoded,
            uint cbEncoded,
            uint dwFlags,
            IntPtr pvStructInfo,
            ref uint pcbStructInfo);

        /// <summary>
        /// Formats an encoded name as a Unicode string; the return value is the number of
        /// characters, including the terminator.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint CertNameToStrW(
            uint dwCertEncodingType,
            IntPtr pName,
            uint dwStrType,
            IntPtr psz,
            uint csz);
        /// <summary>
        /// Streaming low-level message API that DecryptEnvelope uses: open with StreamInfo, feed
        /// data with CryptMsgUpdate, query with CryptMsgGetParam, decrypt with CryptMsgControl and
        /// release with CryptMsgClose.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(
            uint dwMsgEncodingType,
            uint dwFlags,
            uint dwMsgType,
            IntPtr hCryptProv,
            IntPtr pRecipientInfo,
            ref StreamInfo pStreamInfo);
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgClose(
            IntPtr hCryptMsg);
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgUpdate(
            IntPtr hCryptMsg,
            byte[] pbData,
            uint cbData,
            bool fFinal);
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgGetParam(
            IntPtr hCryptMsg,
            uint dwParamType,
            uint dwIndex,
            IntPtr pvData,
            ref uint pcbData);
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgControl(
          IntPtr hCryptMsg,
          uint dwFlags,
          uint dwCtrlType,
          IntPtr pvCtrlPara);

        /// <summary>
        /// Gets the private key handle for a certificate; pfCallerFreeProvOrNCryptKey reports
        /// whether the caller has to release the returned handle.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            uint dwFlags,
            IntPtr pvReserved,
            ref IntPtr phCryptProvOrNCryptKey,
            ref uint pdwKeySpec,
            ref bool pfCallerFreeProvOrNCryptKey);

        /// <summary>
        /// Finds the certificate matching a signer id in a store; CryptGetSignerCallback uses it
        /// during verification with the callback.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(
            IntPtr hCertStore,
            uint dwCertEncodingType,
            IntPtr pCertId);

        /// <summary>
        /// Hash object calls for the CryptoAPI branch of ComputeCryptoHash: create, feed, read the
        /// value and then destroy.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptCreateHash(
            IntPtr hProv,
            uint Algid,
            IntPtr hKey,
            uint dwFlags,
            ref IntPtr phHash);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptHashData(
            IntPtr hHash,
            byte[] pbData,
            uint dwDataLen,
            uint dwFlags);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDestroyHash(
            IntPtr hHash);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGetHashParam(
            IntPtr hHash,
            uint dwParam,
            byte[] pbdata,
            ref uint pdwDataLen,
            uint dwFlags);
    

        #endregion

        #region Delegates

        /// <summary>
        /// Matches the streaming output callback; returning true tells native decoding to continue.
        /// cb is the chunk length and fFinal marks the last chunk.
        /// </summary>
        public delegate bool StreamOutputCallback( IntPtr pvArg,
            IntPtr pb,
            int cb,
            bool fFinal);
        /// <summary>
        /// Matches the signer certificate lookup callback; the returned context becomes the
        /// certificate the signature is checked against.
        /// </summary>
        public delegate IntPtr SignerCertificateCallback(
            IntPtr pvGetArg,
            uint dwCertEncodingType,
            IntPtr pSignerId,
            IntPtr hMsgCertStore);
        #endregion

        #region Public Functions

        /// <summary>
        /// Hashes data, followed by data1 when data1 is non-empty, and returns the digest. For
        /// algorithm 0 or MD5 it first tries the managed MD5 class, and on any exception it falls
        /// through to the CryptoAPI branch. Other algorithm ids go straight to CryptoAPI. On the
        /// CryptoAPI branch, a null or empty data returns null instead of a digest.
        /// </summary>
        protected internal static byte[] ComputeCryptoHash(uint dwAlgId, byte[] data, byte[] data1)
        {
            // The if governs the whole try/catch, so any exception from the managed path is
            // swallowed and the native path runs next.
            if (dwAlgId == 0 || dwAlgId == 0x00008003)
            try
            {
                MD5CryptoServiceProvider xmd5 = new MD5CryptoServiceProvider();

                // Null or empty data1 means a single-buffer hash. Otherwise the two buffers are
                // hashed as one stream: TransformBlock feeds data (its output argument is the
                // input array itself), and TransformFinalBlock feeds data1 and finishes, after
                // which Hash holds the digest.
                if (data1 == null)
                {
                    byte[] vhash = xmd5.ComputeHash(data);
                    xmd5.Clear();
                    return vhash;
                }
                else if (data1.Length == 0)
                {
                    byte[] vhash = xmd5.ComputeHash(data);
                    xmd5.Clear();
                    return vhash;
                }
                else
                {
                    xmd5.TransformBlock(data, 0, data.Length, data, 0);
                    xmd5.TransformFinalBlock(data1, 0, data1.Length);
                    byte[] vhash = xmd5.Hash;
                    xmd5.Clear();
                    return vhash;
                }
            }
            catch (System.Exception) { }

            IntPtr hp = System.IntPtr.Zero;
            uint PROV_RSA_FULL = 1;
            uint PROV_RSA_AES = 24;
            uint dwProvType = PROV_RSA_FULL;
            string pszProvIdentifier = null;

            uint dwCSPFlag = 0x00000008;
            uint dwVerifyContext = 0xF0000000;
            uint CALG_SHA_256 = 0x0000800C;
            uint CALG_MD5 = 0x00008003;

            // Id 0 stands for MD5 here, so callers can pass 0 to get the default.
            if (dwAlgId == 0)
                dwAlgId = CALG_MD5;

            // SHA-256 needs the AES-capable provider type and name; every other algorithm uses the
            // default full RSA provider (a null provider name).
            if (dwAlgId == CALG_SHA_256)
            {
                pszProvIdentifier = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                dwProvType = PROV_RSA_AES;
            }

            // First tries a verify-only context with no key container. If that fails, it retries
            // with dwCSPFlag added, and if that also fails the native error is thrown.
            bool bRet = CryptAcquireContextA(ref hp,
                null,
                pszProvIdentifier,
                dwProvType,
                dwVerifyContext);

            if (!bRet)
            {
                bRet = CryptAcquireContextA(ref hp,
                null,
                pszProvIdentifier,
                dwProvType,
                dwCSPFlag | dwVerifyContext);

                if (!bRet)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            IntPtr hCryptHash = IntPtr.Zero;

            int dwError;
            // Every failure path below destroys whatever hash and context already exist before
            // throwing, and reads the error code first so the cleanup calls cannot overwrite it.
            if (!CryptCreateHash(hp, dwAlgId, IntPtr.Zero, 0, ref hCryptHash))
            {
                dwError = Marshal.GetLastWin32Error();
                CryptReleaseContext(hp, 0);
                throw new System.ComponentModel.Win32Exception(dwError);
            }

            // The null and empty checks come after the hash is created, so both handles are
            // released before returning null.
            if (data == null)
            {
                CryptDestroyHash(hCryptHash);
                CryptReleaseContext(hp, 0);
                return null;
            }

            if (data.Length == 0)
            {
                CryptDestroyHash(hCryptHash);
                CryptReleaseContext(hp, 0);
                return null;
            }

            if (!CryptHashData(hCryptHash, data, (uint)data.Length, 0))
            {
                dwError = Marshal.GetLastWin32Error();
                CryptDestroyHash(hCryptHash);
                CryptReleaseContext(hp, 0);
                throw new System.ComponentModel.Win32Exception(dwError);
            }


            // The second buffer is appended to the same hash object, so the digest covers data
            // followed by data1.
            if( (data1 != null) && (data1.Length > 0))
            {
                if (!CryptHashData(hCryptHash, data1, (uint)data1.Length, 0))
                {
                    dwError = Marshal.GetLastWin32Error();
                    CryptDestroyHash(hCryptHash);
                    CryptReleaseContext(hp, 0);
                    throw new System.ComponentModel.Win32Exception(dwError);
                }
            }


            // A 128-byte buffer is large enough for the digests used here; on success hashsize is
            // reduced to the real digest length (for example 16 for MD5, 32 for SHA-256), and the
            // digest is copied into an array of exactly that size.
            byte[] dgst = new byte[128];
            uint hashsize = 128;
            uint HP_HASHVAL = 2; //0x00000002;

            if (!CryptGetHashParam(hCryptHash, HP_HASHVAL, dgst, ref hashsize, 0))
            {
                dwError = Marshal.GetLastWin32Error();
                CryptDestroyHash(hCryptHash);
                CryptReleaseContext(hp, 0);
                throw new System.ComponentModel.Win32Exception(dwError);
            }

            byte[] md5 = new byte[hashsize];
            Buffer.BlockCopy(dgst, 0, md5, 0, (int)hashsize);

            CryptDestroyHash(hCryptHash);
            CryptReleaseContext(hp, 0);

            return md5;
        }

        /// <summary>
        /// Streaming decode sink for DecryptEnvelope: each chunk is appended to buffer at m_pos. A
        /// chunk is skipped, while decoding continues, when m_pos + cb would reach buf_size - 1.
        /// For example, 100 bytes of input give buf_size 200, so a chunk is kept only while m_pos +
        /// cb &lt; 199.
        /// </summary>
        private bool CryptDecodeCallback(
            IntPtr pvArg,
            IntPtr pb,
            int cb,
            bool fFinal)
        {
            if ((m_pos + cb) >= (buf_size - 1))
                return true;

            if (cb == 0)
                return true;

            Marshal.Copy(pb, buffer, (int)m_pos, cb);
            m_pos += (uint)cb;

            return true;
        }

        /// <summary>
        /// Callback state shared with DecryptEnvelope: buffer receives the decrypted bytes, m_pos
        /// is the number written so far, and buf_size is the limit. DecryptEnvelope sets all three
        /// before decoding and clears them on success.
        /// </summary>
        private uint buf_size;
        private uint m_pos;
        private byte[] buffer;
        /// <summary>
        /// Set by CryptGetSignerCallback to a new Certificate wrapping the signer context found
        /// during the last verification with the callback.
        /// </summary>
        public Certificate CurrentCertificate;

        /// <summary>
        /// Signer lookup for the callback-based verifiers: it finds the signer in the message's own
        /// certificate store, records the result in CurrentCertificate and returns the same context
        /// to native code. The context is recorded even when the lookup returned IntPtr.Zero.
        /// </summary>
        private IntPtr CryptGetSignerCallback(
            IntPtr pvGetArg,
            uint dwCertEncodingType,
            IntPtr pSignerId,
            IntPtr hMsgCertStore)
        {
            IntPtr pSignerCert = IntPtr.Zero;

            pSignerCert = CertGetSubjectCertificateFromStore(
                    hMsgCertStore,
                    dwCertEncodingType,
                    pSignerId);

            CurrentCertificate = new Certificate();
            CurrentCertificate.Context = pSignerCert;

            return pSignerCert;
        }

        /// <summary>
        /// Verifies an opaque signed message carried in the last attachment, or hands
        /// multipart/signed mail to VerifyDetachedSignature. On success it reloads oMail with the
        /// signed inner content and returns the signer certificate.
        /// </summary>
        protected internal static Certificate VerifyOpaqueSignature(Mail oMail)
        {
            string contentType = oMail.Headers.GetValueOfKey("Content-Type").ToLower();
            if (contentType.IndexOf("multipart/signed") != -1)
            {
                return VerifyDetachedSignature(oMail);
            }
            Attachment[] atts = oMail.Attachments;
            if (atts.Length == 0)
                throw new System.Exception("Invalid message signature");
            // The signed blob is taken to be the last attachment; a mail with no attachments is
            // rejected before any native call.
            Attachment att = atts[atts.Length - 1];
            IntPtr pb = IntPtr.Zero;
            uint cb2 = 0;
            IntPtr pSigCert = IntPtr.Zero;
            IntPtr origSigningBlob = IntPtr.Zero;
            try
            {
                byte[] content = att.Content;

                cb2 = (uint)content.Length;

                pb = Marshal.AllocHGlobal(content.Length);
                Marshal.Copy(content, 0, pb, content.Length);

                VerifyMessagePara verifyPara = new VerifyMessagePara();
                verifyPara.cbSize = (uint)Marshal.SizeOf(typeof(VerifyMessagePara));
                verifyPara.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
                verifyPara.CryptProvider = IntPtr.Zero;
                verifyPara.GetSignerCertificate = IntPtr.Zero;
                verifyPara.GetArgument = IntPtr.Zero;

                uint cbDecoded = 0;
                bool success;
                // The first call passes a null output buffer (origSigningBlob is still zero) and
                // only learns cbDecoded. Any signer context returned by this call is freed
                // straight away, so only the second call's context is handed to the caller.
                success = CryptVerifyMessageSignature(
                    ref verifyPara,
                    0,
                    pb,
                    cb2,
                    origSigningBlob,
                    ref cbDecoded,
                    ref pSigCert);
                if (pSigCert != IntPtr.Zero)
                {
                    CertFreeCertificateContext(pSigCert);
                    pSigCert = IntPtr.Zero;
                }
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                // The second call does the real decode into a buffer of the size reported by the
                // first, and leaves pSigCert holding the signer context that becomes the returned
                // Certificate's handle.
                origSigningBlob = Marshal.AllocHGlobal((int)cbDecoded);
                success = CryptVerifyMessageSignature(
                    ref verifyPara,
                    0,
                    pb,
                    cb2,
                    origSigningBlob,
                    ref cbDecoded,
                    ref pSigCert);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                byte[] origBlob = new byte[cbDecoded];
                Marshal.Copy(origSigningBlob, origBlob, 0, origBlob.Length);
                StringBuilder sb = new StringBuilder();
                ByteCursor bufBlob = (ByteCursor)origBlob;
                int valueLen = 0;
                int valueOffset = 0;
                string headerValue = "";
                // For each of these eight header names that the decoded content lacks, the outer
                // mail's value (trimmed) is written as "Name:value\r\n". For example, if the inner
                // content has no Subject but the outer mail has "Subject: Hi", the line
                // "Subject:Hi\r\n" is added in front.
                string[] headers = new string[] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
                int count = headers.Length;
                HeaderCollection origHeaders = oMail.Headers;
                for (int i = 0; i < count; i++)
                {
                    if (!MimeCodec.TryReadHeaderField(bufBlob, headers[i], ref headerValue, ref valueOffset, ref valueLen))
                    {
                        headerValue = origHeaders.GetValueOfKey(headers[i]).Trim(" \r\n\t".ToCharArray());
                        if (headerValue.Length > 0)
                        {
                            sb.Append(headers[i]);
                            sb.Append(":");
                            sb.Append(headerValue);
                            sb.Append("\r\n");
                        }
                    }
                }

                // The header block is encoded with the system default code page and placed before
                // the decoded bytes; an empty block leaves only the decoded bytes, copied at
                // offset 0.
                byte[] header = Encoding.Default.GetBytes(sb.ToString());
                byte[] newMessage = new byte[header.Length + cbDecoded];
                if (sb.Length > 0)
                {
                    Buffer.BlockCopy(header, 0, newMessage, 0, header.Length);
                }
                Marshal.Copy(origSigningBlob, newMessage, header.Length, (int)cbDecoded);
                oMail.Load(newMessage);

                Certificate cert = new Certificate();
                cert.m_hCertContext = pSigCert;

                if (pb != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pb);
                    pb = IntPtr.Zero;
                }
                if (origSigningBlob != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(origSigningBlob);
                    origSigningBlob = IntPtr.Zero;
                }

                return cert;
            }
            catch (System.Exception e)
            {
                if (pb != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pb);
                    pb = IntPtr.Zero;
                }
                if (origSigningBlob != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(origSigningBlob);
                    origSigningBlob = IntPtr.Zero;
                }
                throw e;
            }
        }

        /// <summary>
        /// Returns p moved by increment bytes, using 32-bit or 64-bit arithmetic to match the
        /// process's pointer size.
        /// </summary>
        private static IntPtr AddProp(IntPtr p, int increment)
        {
            int x;
            if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
            {
                x = ((int)p) + increment;
                return (IntPtr)x;
            }
            else
            {
                long y = ((long)p) + increment;
                return (IntPtr)y;
            }
        }

        /// <summary>
        /// Verifies a multipart/signed mail: the signed part is the raw bytes from the line after
        /// the body's first line up to the signature attachment, minus the trailing CRLF, and the
        /// signature is the last attachment's content. Unlike the opaque path, oMail is not
        /// reloaded.
        /// </summary>
        protected internal static Certificate VerifyDetachedSignature(Mail oMail)
        {
            Attachment[] atts = oMail.Attachments;
            if (atts.Length == 0)
                throw new System.Exception("Invalid message signature");
            Attachment att = atts[atts.Length - 1];
            ByteCursor bufmessage = (ByteCursor)oMail.Content;
            // The cursor moves to the body start, and SkipLine steps past the first body line,
            // which is taken as the opening boundary. If SkipLine returns null, the signed part
            // starts at the body start itself.
            bufmessage = ByteCursor.Advance(bufmessage, oMail.bodyIndex);
            int startMsgIndex = bufmessage.Index;
            if ((bufmessage = bufmessage.SkipLine()) != null)
            {
                startMsgIndex = bufmessage.Index;
            }
            // Example: if the signed text starts at offset 500 and the signature attachment starts
            // at 1500, fullMsgLen is 1000 and then 998 once the CRLF before the next boundary is
            // dropped.
            int fullMsgLen = att.m_startIndex - startMsgIndex;
            if (fullMsgLen > 2)
                fullMsgLen -= 2; //remove the last CRLF
            // Builds the native arrays by hand for one buffer: pbToBeSigned holds a single pointer
            // to the copied bytes, and prgbToBeSigned holds their 32-bit length. prgcbToBeSigned,
            // despite its name, is the data copy itself.
            IntPtr pbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr prgbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr prgcbToBeSigned = Marshal.AllocHGlobal(fullMsgLen);
            Marshal.Copy(oMail.Content, startMsgIndex, prgcbToBeSigned, fullMsgLen);
            Marshal.WriteIntPtr(pbToBeSigned, prgcbToBeSigned);
            Marshal.WriteInt32(prgbToBeSigned, fullMsgLen);

            byte[] content = att.Content;
            uint cbDetachedSignBlob = (uint)content.Length;
            IntPtr pDetachedSignBlob = Marshal.AllocHGlobal(content.Length);
            Marshal.Copy(content, 0, pDetachedSignBlob, content.Length);

            uint cToBeSigned = 1;
            IntPtr pSigCert = IntPtr.Zero;
            bool success = false;
            VerifyMessagePara verifyPara = new VerifyMessagePara();
            verifyPara.cbSize = (uint)Marshal.SizeOf(typeof(VerifyMessagePara));
            verifyPara.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            verifyPara.CryptProvider = IntPtr.Zero;
            verifyPara.GetSignerCertificate = IntPtr.Zero;
            verifyPara.GetArgument = IntPtr.Zero;

            success = CryptVerifyDetachedMessageSignature(
                ref verifyPara,
                0,
                pDetachedSignBlob,
                cbDetachedSignBlob,
                cToBeSigned,
                pbToBeSigned,
                prgbToBeSigned,
                ref pSigCert);

            // All four unmanaged buffers are freed before success is checked, so nothing is left
            // allocated on the failure path.
            Marshal.FreeHGlobal(pDetachedSignBlob);
            Marshal.FreeHGlobal(pbToBeSigned);
            Marshal.FreeHGlobal(prgbToBeSigned);
            Marshal.FreeHGlobal(prgcbToBeSigned);

            if (!success)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            Certificate cert = new Certificate();
            cert.m_hCertContext = pSigCert;

            return cert;
        }

        /// <summary>
        /// Same as VerifyOpaqueSignature except that signer lookup goes through
        /// CryptGetSignerCallback, so CurrentCertificate is also set during verification. The
        /// delegate lives in verifyPara, which stays in scope for both native calls.
        /// </summary>
        protected internal Certificate VerifyOpaqueSignatureWithCallback(Mail oMail)
        {
            string contentType = oMail.Headers.GetValueOfKey("Content-Type").ToLower();
            if (contentType.IndexOf("multipart/signed") != -1)
            {
                return VerifyDetachedSignatureWithCallback(oMail);
            }
            Attachment[] atts = oMail.Attachments;
            if (atts.Length == 0)
                throw new System.Exception("Invalid message signature");
            Attachment att = atts[atts.Length - 1];
            IntPtr pb = IntPtr.Zero;
            uint cb2 = 0;
            IntPtr pSigCert = IntPtr.Zero;
            IntPtr origSigningBlob = IntPtr.Zero;
            try
            {
                byte[] content = att.Content;

                cb2 = (uint)content.Length;

                pb = Marshal.AllocHGlobal(content.Length);
                Marshal.Copy(content, 0, pb, content.Length);

                VerifyMessageParaWithCallback verifyPara = new VerifyMessageParaWithCallback();
                verifyPara.cbSize = (uint)Marshal.SizeOf(typeof(VerifyMessageParaWithCallback));
                verifyPara.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
                verifyPara.CryptProvider = IntPtr.Zero;
                verifyPara.GetSignerCertificate = new SignerCertificateCallback(CryptGetSignerCallback);
                verifyPara.GetArgument = IntPtr.Zero;

                uint cbDecoded = 0;
                bool success;
                // Size query: the null output pointer makes the call report only cbDecoded. A
                // signer context returned here is freed, so the second call's context is the one
                // kept.
                success = CryptVerifyMessageSignature(
                    ref verifyPara,
                    0,
                    pb,
                    cb2,
                    IntPtr.Zero,
                    ref cbDecoded,
                    ref pSigCert);
                if (pSigCert != IntPtr.Zero)
                {
                    CertFreeCertificateContext(pSigCert);
                    pSigCert = IntPtr.Zero;
                }
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                origSigningBlob = Marshal.AllocHGlobal((int)cbDecoded);
                success = CryptVerifyMessageSignature(
                    ref verifyPara,
                    0,
                    pb,
                    cb2,
                    origSigningBlob,
                    ref cbDecoded,
                    ref pSigCert);
                if (!success)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                byte[] origBlob = new byte[cbDecoded];
                Marshal.Copy(origSigningBlob, origBlob, 0, origBlob.Length);
                StringBuilder sb = new StringBuilder();
                ByteCursor bufBlob = (ByteCursor) origBlob;
                int valueLen = 0;
                int valueOffset = 0;
                string headerValue = "";
                // Same header backfill as in VerifyOpaqueSignature: of these eight names, those
                // missing from the decoded content are copied from the outer mail in front of it.
                string[] headers = new string[] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
                int count = headers.Length;
                HeaderCollection origHeaders = oMail.Headers;
                for (int i = 0; i < count; i++)
                {
                    if (!MimeCodec.TryReadHeaderField(bufBlob, headers[i], ref headerValue, ref valueOffset, ref valueLen))
                    {
                        headerValue = origHeaders.GetValueOfKey(headers[i]).Trim(" \r\n\t".ToCharArray());
                        if (headerValue.Length > 0)
                        {
                            sb.Append(headers[i]);
                            sb.Append(":");
                            sb.Append(headerValue);
                            sb.Append("\r\n");
                        }
                    }
                }

                byte[] header = Encoding.Default.GetBytes(sb.ToString());
                byte[] newMessage = new byte[header.Length + cbDecoded];
                if (sb.Length > 0)
                {
                    Buffer.BlockCopy(header, 0, newMessage, 0, header.Length);
                }
                Marshal.Copy(origSigningBlob, newMessage, header.Length, (int)cbDecoded);
                oMail.Load(newMessage);

                Certificate cert = new Certificate();
                cert.m_hCertContext = pSigCert;

                if (pb != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pb);
                    pb = IntPtr.Zero;
                }
                if (origSigningBlob != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(origSigningBlob);
                    origSigningBlob = IntPtr.Zero;
                }
                
                return cert;
            }
            catch (System.Exception e)
            {
                if (pb != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pb);
                    pb = IntPtr.Zero;
                }
                if (origSigningBlob != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(origSigningBlob);
                    origSigningBlob = IntPtr.Zero;
                }
                throw e;
            }
        }
        /// <summary>
        /// Callback variant of VerifyDetachedSignature. The signed range, the trimming of the
        /// trailing CRLF and the native array layout are identical; only the verify parameters
        /// differ, routing signer lookup through CryptGetSignerCallback.
        /// </summary>
        protected internal Certificate VerifyDetachedSignatureWithCallback(Mail oMail)
        {
            Attachment[] atts = oMail.Attachments;
            if (atts.Length == 0)
                throw new System.Exception("Invalid message signature");
            Attachment att = atts[atts.Length - 1];
            ByteCursor bufmessage = (ByteCursor)oMail.Content;
            bufmessage = ByteCursor.Advance(bufmessage, oMail.bodyIndex);
            int startMsgIndex = bufmessage.Index;
            if ((bufmessage = bufmessage.SkipLine()) != null)
            {
                startMsgIndex = bufmessage.Index;
            }
            // Same range arithmetic as the non-callback version: from the start of the line after
            // the boundary to the attachment start, minus 2 bytes when the span is longer than 2.
            int fullMsgLen = att.m_startIndex - startMsgIndex;
            if (fullMsgLen > 2)
                fullMsgLen -= 2; //remove the last CRLF
            IntPtr pbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr prgbToBeSigned = Marshal.AllocHGlobal(2 * IntPtr.Size);
            IntPtr prgcbToBeSigned = Marshal.AllocHGlobal(fullMsgLen);
            Marshal.Copy(oMail.Content, startMsgIndex, prgcbToBeSigned, fullMsgLen);
            Marshal.WriteIntPtr(pbToBeSigned, prgcbToBeSigned);
            Marshal.WriteInt32(prgbToBeSigned, fullMsgLen);

            byte[] content = att.Content;
            uint cbDetachedSignBlob = (uint)content.Length;
            IntPtr pDetachedSignBlob = Marshal.AllocHGlobal(content.Length);
            Marshal.Copy(content, 0, pDetachedSignBlob, content.Length);

            uint cToBeSigned = 1;
            IntPtr pSigCert = IntPtr.Zero;
            bool success = false;
            VerifyMessageParaWithCallback verifyPara = new VerifyMessageParaWithCallback();
            verifyPara.cbSize = (uint)Marshal.SizeOf(typeof(VerifyMessageParaWithCallback));
            verifyPara.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            verifyPara.CryptProvider = IntPtr.Zero;
            verifyPara.GetSignerCertificate = new SignerCertificateCallback(CryptGetSignerCallback);
            verifyPara.GetArgument = IntPtr.Zero;

            // The native call may invoke CryptGetSignerCallback before returning, so
            // CurrentCertificate can change even when verification fails.
            success = CryptVerifyDetachedMessageSignature(
                ref verifyPara,
                0,
                pDetachedSignBlob,
                cbDetachedSignBlob,
                cToBeSigned,
                pbToBeSigned,
                prgbToBeSigned,
                ref pSigCert);

            Marshal.FreeHGlobal(pDetachedSignBlob);
            Marshal.FreeHGlobal(pbToBeSigned);
            Marshal.FreeHGlobal(prgbToBeSigned);
            Marshal.FreeHGlobal(prgcbToBeSigned);

            if (!success)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            Certificate cert = new Certificate();
            cert.m_hCertContext = pSigCert;

            return cert;
        }

        /// <summary>
        /// Decrypts an enveloped blob with the streaming message API and returns the recovered
        /// message with missing outer headers prepended. If oDecryptCert is null, the certificate
        /// is looked up in the current user's "my" store and unloaded at the end. Decrypted bytes
        /// arrive through CryptDecodeCallback into this instance's buffer.
        /// </summary>
        protected internal byte[] DecryptEnvelope(Mail oMail, Certificate oDecryptCert, byte[] data)
        {
            bool bLoadDefault = false;
            
            if (oDecryptCert == null)
                bLoadDefault = true;
            
            
            StreamInfo streamInfo = new StreamInfo();
            streamInfo.ContentSize = data.Length;
            streamInfo.Callback = new StreamOutputCallback(CryptDecodeCallback);
            IntPtr pvArg = IntPtr.Zero;
            bool bRet = false;
            uint cbSigner = 0;
            int i;
            uint cbData;
            IntPtr hCryptPorv = IntPtr.Zero;
            bool bMustFree = false;
            IntPtr hMsg = IntPtr.Zero;
            uint dwSigner = 0;
            try
            {
                // The output buffer is sized at twice the input length, plus one byte, before
                // decoding starts, because the callback cannot grow it.
                buf_size = (uint)(data.Length * 2);
                m_pos = 0;
                buffer = new byte[buf_size + 1];
                uint flags = Pkcs7AsnEncoding | X509AsnEncoding;
                hMsg = CryptMsgOpenToDecode(
                            flags,
                            0,
                            0,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            ref streamInfo);
                // CryptMsgUpdate with fFinal true pushes the whole input at once; decrypted output
                // reaches the callback later, during CryptMsgControl.
                if (hMsg == IntPtr.Zero)
                    throw new System.ComponentModel.Win32Exception();
                if (!CryptMsgUpdate(hMsg,
                    data,
                    (uint)data.Length,
                    true))
                    throw new System.ComponentModel.Win32Exception();


                // Size query followed by a fetch; the first 32 bits of the result are read as the
                // number of entries to try.
                bRet = CryptMsgGetParam(hMsg,
                CertCountParam, 0,
                pvArg, ref cbSigner);
                if (!bRet)
                    throw new System.ComponentModel.Win32Exception();
                pvArg = Marshal.AllocHGlobal((int)cbSigner + 1);
                bRet = CryptMsgGetParam(hMsg,
                    CertCountParam, 0,
                    pvArg, ref cbSigner);

                if (!bRet)
                    throw new System.ComponentModel.Win32Exception();

                int cCert = Marshal.ReadInt32(pvArg);
                Marshal.FreeHGlobal(pvArg);
                pvArg = IntPtr.Zero;

                bool Found = false;

                // Tries each entry in order until FindCertId succeeds, and dwSigner keeps the
                // matching index for the decrypt control. A failed lookup is swallowed and the
                // next index is tried. Once a Certificate has been created on the first pass,
                // oDecryptCert is non-null, so later indexes use the one-argument FindCertId.
                for (i = 0; i < cCert; i++)
                {
                    dwSigner = (uint)i;
                    bRet = CryptMsgGetParam(
                        hMsg,
                        CertParam,
                        (uint)i,
                        pvArg,
                        ref cbSigner);

                    if (!bRet)
                        throw new System.ComponentModel.Win32Exception();

                    pvArg = Marshal.AllocHGlobal((int)cbSigner + 1);
                    bRet = CryptMsgGetParam(
                        hMsg,
                        CertParam,
                        (uint)i,
                        pvArg,
                        ref cbSigner);

                    if (!bRet)
                        throw new System.ComponentModel.Win32Exception();

                    try
                    {
                        if (oDecryptCert == null)
                        {
                            oDecryptCert = new Certificate();
                            oDecryptCert.FindCertId(pvArg, Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "my");
                        }
                        else
                        {
                            oDecryptCert.FindCertId(pvArg);
                        }

                        Found = true;

                    }
                    catch (System.Exception)
                    {
                    }
                    // The entry buffer is freed on every pass, whether or not it matched, and
                    // pvArg is zeroed so the catch block will not free it again.
                    Marshal.FreeHGlobal(pvArg);
                    pvArg = IntPtr.Zero;
                    if (Found)
                    {
                        break;
                    }
                }

                // Running out of entries without a match throws with the CryptENoSigner code.
                if (!Found)
                {
                    throw new System.ComponentModel.Win32Exception((int)CryptENoSigner);
                }

                // cbData is reused here to receive the key spec, which is copied into KeySpec
                // below; bMustFree records whether hCryptPorv has to be released afterwards.
                cbData = 0;
                if (!CryptAcquireCertificatePrivateKey(
                    oDecryptCert.Context,
                    0,
                    IntPtr.Zero,
                    ref hCryptPorv,
                    ref cbData,
                    ref bMustFree))
                    throw new System.ComponentModel.Win32Exception();

                DecryptControlPara pDecryptPara = new DecryptControlPara();
                pDecryptPara.KeySpec = cbData;
                pDecryptPara.RecipientIndex = dwSigner;
                pDecryptPara.CryptProvider = hCryptPorv;
                pDecryptPara.cbSize = (uint)Marshal.SizeOf(typeof(DecryptControlPara));

                // The control parameters are copied into unmanaged memory because CryptMsgControl
                // takes them as a raw pointer.
                IntPtr pvArgp = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DecryptControlPara)));
                Marshal.StructureToPtr(pDecryptPara, pvArgp, true);

                bRet = CryptMsgControl(hMsg,
                        0,
                        DecryptControl,
                        pvArgp);
                // The error code is captured immediately after the native call, before FreeHGlobal
                // can change it.
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pvArgp);

                if (!bRet)
                    throw new System.ComponentModel.Win32Exception(error);

                StringBuilder sb = new StringBuilder();
                // Header lookup scans the whole buffer; only the first m_pos bytes hold decrypted
                // data, and the rest stays zero.
                ByteCursor bufBlob = (ByteCursor)buffer;
                int valueLen = 0;
                int valueOffset = 0;
                string headerValue = "";
                string[] headers = new string[] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
                int count = headers.Length;
                HeaderCollection origHeaders = oMail.Headers;
                for (int k = 0; k < count; k++)
                {
                    if (!MimeCodec.TryReadHeaderField(bufBlob, headers[k], ref headerValue, ref valueOffset, ref valueLen))
                    {
                        headerValue = origHeaders.GetValueOfKey(headers[k]).Trim(" \r\n\t".ToCharArray());
                        if (headerValue.Length > 0)
                        {
                            sb.Append(headers[k]);
                            sb.Append(":");
                            sb.Append(headerValue);
                            sb.Append("\r\n");
                        }
                    }
                }

                byte[] header = Encoding.Default.GetBytes(sb.ToString());
                // The result is the header block followed by exactly m_pos decrypted bytes; the
                // callback fields are then reset, so buffer is null after a successful call.
                byte[] newMessage = new byte[header.Length + m_pos];
                if (sb.Length > 0)
                {
                    Buffer.BlockCopy(header, 0, newMessage, 0, header.Length);
                }
                Buffer.BlockCopy(buffer, 0, newMessage, header.Length, (int)m_pos);

                m_pos = 0;
                buf_size = 0;
                buffer = null;

                CryptMsgClose(hMsg);
                hMsg = IntPtr.Zero;
                // The key handle is released only when the native call reported that the caller
                // owns it.
                if (hCryptPorv != IntPtr.Zero)
                {
                    if (bMustFree)
                    {
                        CryptReleaseContext(hCryptPorv, 0);
                        hCryptPorv = IntPtr.Zero;
                    }
                }

                // A certificate this method loaded itself is unloaded; one the caller passed in is
                // left loaded.
                if (oDecryptCert != null)
                {
                    if (bLoadDefault)
                        oDecryptCert.Unload();
                }
                return newMessage;

            }
            catch (System.Exception e)
            {
                // Releases whatever was acquired before the failure, in the same spirit as the
                // success path, and closes the message handle last before rethrowing.
                if (pvArg != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pvArg);
                    pvArg = IntPtr.Zero;
                }

                if (hCryptPorv != IntPtr.Zero)
                {
                    if (bMustFree)
                    {
                        CryptReleaseContext(hCryptPorv, 0);
                        hCryptPorv = IntPtr.Zero;
                    }
                }

                if (oDecryptCert != null)
                {
                    if (bLoadDefault)
                        oDecryptCert.Unload();
                }

                if (hMsg != IntPtr.Zero)
                {
                    CryptMsgClose(hMsg);
                    hMsg = IntPtr.Zero;
                }
                throw e;
            }

        }

        /// <summary>
        /// Decrypts a whole enveloped blob in one call and returns it with missing outer headers
        /// prepended. pXchgCert is a certificate store handle that is searched for the private key.
        /// If it is zero, a store named "My" is opened read-only and closed again before returning.
        /// </summary>
        protected internal static byte[] DecryptMessage(Mail oMail, IntPtr pXchgCert, byte[] data)
        {
            bool bLoadDefault = false;

            if (pXchgCert == IntPtr.Zero)
            {
                uint open_flags = 0x00010000; // current user
                open_flags |= 0x00004000; // open existing
                open_flags |= 0x00008000; // read only
                // The store name is passed as a BSTR, whose character data is a Unicode string,
                // and the BSTR is freed right after the open call; the error code is read before
                // that.
                IntPtr param = Marshal.StringToBSTR("My");
                IntPtr store = new IntPtr(10);
                pXchgCert = CertOpenStore(store, 0, IntPtr.Zero, open_flags, param);
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeBSTR(param);
                if (pXchgCert == IntPtr.Zero)
                    throw new System.ComponentModel.Win32Exception(error);
                bLoadDefault = true;
            }

            DecryptMessagePara DecryptParam = new DecryptMessagePara();
            DecryptParam.cbSize = (uint)Marshal.SizeOf(typeof(DecryptMessagePara));
            DecryptParam.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            // One store is passed as a one-element native array of handles allocated here, and it
            // is freed on both the success and the failure path.
            DecryptParam.CertStoreCount = 1;
            DecryptParam.CertStoreArray = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(DecryptParam.CertStoreArray, pXchgCert);

            // The encrypted input gets one spare byte in its allocation, but only data.Length
            // bytes are passed as the input size.
            IntPtr pbEn = Marshal.AllocHGlobal(data.Length + 1);
            Marshal.Copy(data, 0, pbEn, data.Length);
            IntPtr pbDe = IntPtr.Zero;
            try
            {
                uint cbDe = 0;
                // Size query with a null output pointer, then the real decrypt into a buffer of
                // cbDe bytes.
                bool bRet = CryptDecryptMessage(
                    ref DecryptParam,
                    pbEn,
                    (uint)data.Length,
                    pbDe,
                    ref cbDe,
                    IntPtr.Zero);

                if (!bRet)
                    throw new System.ComponentModel.Win32Exception();

                pbDe = Marshal.AllocHGlobal((int)cbDe);

                bRet = CryptDecryptMessage(
                    ref DecryptParam,
                    pbEn,
                    (uint)data.Length,
                    pbDe,
                    ref cbDe,
                    IntPtr.Zero);

                if (!bRet)
                    throw new System.ComponentModel.Win32Exception();

                if (pbEn != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbEn);
                    pbEn = IntPtr.Zero;
                }
                // Only the first 256 decrypted bytes (or fewer) are scanned for headers: cbDe
                // 10000 scans 256 bytes, and cbDe 100 scans all 100.
                uint dwProperty = cbDe;
                if (dwProperty > (uint)256)
                    dwProperty = 256;
                byte[] msg_header = new byte[dwProperty];
                Marshal.Copy(pbDe, msg_header, 0, msg_header.Length);

                StringBuilder sb = new StringBuilder();
                ByteCursor bufBlob = (ByteCursor)msg_header;
                int valueLen = 0;
                int valueOffset = 0;
                string headerValue = "";
                string[] headers = new string[] { "Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject" };
                int count = headers.Length;
                HeaderCollection origHeaders = oMail.Headers;
                for (int i = 0; i < count; i++)
                {
                    if (!MimeCodec.TryReadHeaderField(bufBlob, headers[i], ref headerValue, ref valueOffset, ref valueLen))
                    {
                        headerValue = origHeaders.GetValueOfKey(headers[i]).Trim(" \r\n\t".ToCharArray());
                        if (headerValue.Length > 0)
                        {
                            sb.Append(headers[i]);
                            sb.Append(":");
                            sb.Append(headerValue);
                            sb.Append("\r\n");
                        }
                    }
                }

                byte[] header = Encoding.Default.GetBytes(sb.ToString());
                // The output is the header block followed by all cbDe decrypted bytes, not just
                // the scanned prefix.
                byte[] newMessage = new byte[header.Length + cbDe];
                if (sb.Length > 0)
                {
                    Buffer.BlockCopy(header, 0, newMessage, 0, header.Length);
                }
                Marshal.Copy(pbDe, newMessage, header.Length, (int)cbDe);

                if (pbDe != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbDe);
                    pbDe = IntPtr.Zero;
                }

                if (DecryptParam.CertStoreArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(DecryptParam.CertStoreArray);
                    DecryptParam.CertStoreArray = IntPtr.Zero;
                }

                // A store the caller supplied is left open; only a store opened by this method is
                // closed.
                if (bLoadDefault)
                {
                    if (pXchgCert != IntPtr.Zero)
                    {
                        CertCloseStore(pXchgCert, 0);
                        pXchgCert = IntPtr.Zero;
                    }
                }
                return newMessage;
            }
            catch (System.Exception e)
            {
                if (pbEn != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbEn);
                    pbEn = IntPtr.Zero;
                }
                if (pbDe != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pbDe);
                    pbDe = IntPtr.Zero;
                }

                if (DecryptParam.CertStoreArray != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(DecryptParam.CertStoreArray);
                    DecryptParam.CertStoreArray = IntPtr.Zero;
                }

                if (bLoadDefault)
                {
                    if (pXchgCert != IntPtr.Zero)
                    {
                        CertCloseStore(pXchgCert, 0);
                        pXchgCert = IntPtr.Zero;
                    }
                }
                throw e;
            }
        }

        /// <summary>
        /// Encrypts data for every recipient certificate context in pRecipientCert using the
        /// content encryption algorithm named by the OID string dwOid, and returns the encoded
        /// enveloped blob.
        /// </summary>
        protected internal static byte[] EncryptMessage(IntPtr[] pRecipientCert, byte[] data, string dwOid)
        {
            uint dwFlags;

            uint PROV_RSA_FULL = 1;
            uint CRYPT_NEWKEYSET = 0x00000008;

            IntPtr hCryptProv = new IntPtr(0);
            uint dwProvType = PROV_RSA_FULL;
            dwFlags = 0;
            // Acquires the default container of the full RSA provider, and retries with
            // CRYPT_NEWKEYSET to create the container if the first attempt fails.
            bool bRet = CryptAcquireContextA(ref hCryptProv,
                null,
                null,
                dwProvType,
                dwFlags);

            if (!bRet)
            {
                dwFlags = CRYPT_NEWKEYSET;
                bRet = CryptAcquireContextA(ref hCryptProv,
                null,
                null,
                dwProvType,
                dwFlags);
                if (!bRet)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            EncryptMessagePara EncryptParam;
            EncryptParam.cbSize = (uint)Marshal.SizeOf(typeof(EncryptMessagePara));
            EncryptParam.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            EncryptParam.CryptProvider = hCryptProv;
            EncryptParam.ContentEncryption.ObjectId = dwOid;
            EncryptParam.ContentEncryption.Parameters.Size = 0;
            EncryptParam.ContentEncryption.Parameters.Data = IntPtr.Zero;
            EncryptParam.Flags = 0;
            EncryptParam.InnerContentType = 0;
            EncryptParam.AuxInfo = IntPtr.Zero;

            IntPtr pbToBeEncrypted = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pbToBeEncrypted, data.Length);
            uint cbToBeEncrypted = (uint)data.Length;
            uint cbEncryptedBlob = 0;

            // Size query with a null output pointer; on failure the input copy and the provider
            // are released before throwing.
            bRet = CryptEncryptMessage(
                ref EncryptParam,
                (uint)pRecipientCert.Length,
                pRecipientCert,
                pbToBeEncrypted,
                cbToBeEncrypted,
                IntPtr.Zero,
                ref cbEncryptedBlob);
            if (!bRet)
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pbToBeEncrypted);
                CryptReleaseContext(hCryptProv, 0);
                throw new System.ComponentModel.Win32Exception(error);
            }

            IntPtr pbEncryptedBlob = Marshal.AllocHGlobal((int)cbEncryptedBlob);
            // The real encrypt call; the input copy and the provider are released right after it,
            // before its result is checked, so only the output buffer remains to free on failure.
            bRet = CryptEncryptMessage(
                ref EncryptParam,
                (uint)pRecipientCert.Length,
                pRecipientCert,
                pbToBeEncrypted,
                cbToBeEncrypted,
                pbEncryptedBlob,
                ref cbEncryptedBlob);

            Marshal.FreeHGlobal(pbToBeEncrypted);
            CryptReleaseContext(hCryptProv, 0);

            if (!bRet)
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pbEncryptedBlob);
                throw new System.ComponentModel.Win32Exception(error);
            }

            // The returned array has exactly the size the second call reported.
            byte[] encrypedData = new byte[cbEncryptedBlob];
            Marshal.Copy(pbEncryptedBlob, encrypedData, 0, (int)cbEncryptedBlob);
            Marshal.FreeHGlobal(pbEncryptedBlob);

            return encrypedData;
        }
        /// <summary>
        /// Produces a detached signature over data using the certificate context pSignCert and the
        /// hash algorithm OID dwOid. The signing certificate is also placed in the message's
        /// certificate list.
        /// </summary>
        public static byte[] SignMessage(IntPtr pSignCert, byte[] data, string dwOid)
        {
            // A zero context is rejected with NullReferenceException before any memory is
            // allocated.
            if (pSignCert == IntPtr.Zero)
                throw new System.NullReferenceException("Invalid certificate context!");

            
            SignMessagePara SigParam = new SignMessagePara();
            SigParam.cbSize = (uint)Marshal.SizeOf(typeof(SignMessagePara));
            SigParam.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            SigParam.SigningCertificate = pSignCert;
            SigParam.HashAlgorithm.ObjectId = dwOid;
            SigParam.HashAlgorithm.Parameters.Size = 0;
            SigParam.HashAlgorithm.Parameters.Data = IntPtr.Zero;
            // The certificate list is a one-element native array holding pSignCert, so a verifier
            // can find the signer certificate within the message.
            SigParam.CertCount = 1;
            IntPtr pMsgCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            Marshal.WriteIntPtr(pMsgCert, pSignCert);
            SigParam.CertArray = pMsgCert;
            SigParam.UnauthAttrCount = 0;
            SigParam.ReservedD = 0;
            SigParam.AuthAttrCount = 0;
            SigParam.Flags = 0;
            SigParam.ReservedC = 0;
            SigParam.HashAuxInfo = IntPtr.Zero;
            SigParam.UnauthAttrs = IntPtr.Zero;

            IntPtr[] rpbToBeSigned;
            uint[] rcbToBeSigned;
            uint cSigned = 1;
            IntPtr pData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pData, data.Length);
            rpbToBeSigned = new IntPtr[1];
            rpbToBeSigned[0] = pData;
            rcbToBeSigned = new uint[1];
            rcbToBeSigned[0] = (uint)data.Length;
            uint cbSignedBlob = 0;
            // true requests a detached signature, so the output holds the signature without the
            // content; the first call only sizes the output.
            bool bRet = CryptSignMessage(ref SigParam,
                true, cSigned, rpbToBeSigned,
                rcbToBeSigned, IntPtr.Zero, ref cbSignedBlob);
            if (!bRet)
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pMsgCert);
                throw new System.ComponentModel.Win32Exception(error);
            }
            IntPtr pSignedBlob = Marshal.AllocHGlobal((int)cbSignedBlob);
            bRet = CryptSignMessage(ref SigParam,
                    true, cSigned, rpbToBeSigned,
                    rcbToBeSigned, pSignedBlob, ref cbSignedBlob);
            // The data copy and the cert array are freed after the second call, whether it
            // succeeded or failed.
            Marshal.FreeHGlobal(pData);
            Marshal.FreeHGlobal(pMsgCert);
            if (!bRet)
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pSignedBlob);
                throw new System.ComponentModel.Win32Exception(error);
            }

            byte[] signedMsg = new byte[cbSignedBlob];
            Marshal.Copy(pSignedBlob, signedMsg, 0, (int)cbSignedBlob);

            Marshal.FreeHGlobal(pSignedBlob);

            return signedMsg;
        }

        #endregion

        /// <summary>
        /// Returns the error code saved by the most recent P/Invoke declared with SetLastError,
        /// which every import above is.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }

}
