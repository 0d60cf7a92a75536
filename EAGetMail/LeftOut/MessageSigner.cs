/*
 * Declares native crypt32 and advapi32 entry points with matching struct layouts, and uses them to
 * hash data and to check detached signatures on mail. ComputeDigest hashes a buffer, optionally
 * followed by a second one. For MD5 or no algorithm it first tries managed MD5; for any other id,
 * or if that attempt throws, it uses a CryptoAPI provider and hash object. The two verify methods
 * cut the signed body out of Mail.Content up to the start of the last attachment. They copy that
 * body and the attachment's bytes to unmanaged memory, pass both to
 * CryptVerifyDetachedMessageSignature and return the signer context wrapped in a Certificate. The
 * instance variant passes GetSignerCertificate as the lookup callback, which also stores the found
 * certificate in SignerCertificate, while the signing, encryption and decryption entry points
 * throw NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

namespace EAGetMail
{
    /// <summary>
    /// Provides the functions to sign and encrypt message.
    /// </summary>
    internal class MessageSigner
    {
        /// <summary>
        /// Each import sets SetLastError, so after a call returns false or a zero handle,
        /// Marshal.GetLastWin32Error (wrapped by GetLastError below) and the parameterless
        /// Win32Exception constructor report that call's error code.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr p0, UInt32 p1, IntPtr p2, ref UInt32 p3);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr p0, UInt32 p1, UInt32 p2, IntPtr p3);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr PFXImportCertStore(ref CryptDataBlob pfx, IntPtr password, UInt32 p2);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertCloseStore(IntPtr p0, UInt32 p1);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(UInt32 encodingType, IntPtr p1, UInt32 p2);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(IntPtr p0, UInt32 encodingType, UInt32 findFlags, UInt32 p3, IntPtr p4, IntPtr p5);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr p0);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr p0);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(IntPtr p0, UInt32 p1, IntPtr p2, UInt32 p3, IntPtr p4);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CertAddCertificateContextToStore(IntPtr p0, IntPtr p1, uint addDisposition, ref IntPtr p3);

        public static readonly UInt32 CertStoreFlag = 0x00000001;
        public static readonly UInt32 CertStoreOpenFlag = 0x00000002;

        /// <summary>
        /// p3 and sizes are parallel arrays: entry i of sizes is the byte length of the buffer at
        /// p3[i].
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptSignMessage(ref SignMessageParams p0, bool p1, uint p2, IntPtr[] p3, UInt32[] sizes, IntPtr p5,
            ref UInt32 p6);

        public static readonly UInt32 CryptDecodeFlag = 0x00000002;
        public static readonly UInt32 X509Encoding = 0x00000001;//X509_ASN_ENCODING;
        public static readonly UInt32 CRYPT_MACHINE_KEYSET = 0x00000020;
        public static readonly UInt32 CRYPT_USER_KEYSET = 0x00001000;

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncryptMessage(ref EncryptMessageParams p0, uint p1, IntPtr[] p2, IntPtr p3, UInt32 p4, IntPtr p5,
            ref UInt32 p6);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecryptMessage(ref DecryptMessageParams p0, IntPtr p1, UInt32 p2, IntPtr p3, ref UInt32 p4,
            IntPtr p5);

        public static readonly UInt32 X509AsnEncoding = 0x00000001;
        public static readonly UInt32 Pkcs7AsnEncoding = 0x00010000;

        /// <summary>
        /// These two overloads bind the same native function and differ only in the parameter
        /// struct, so a caller can pass either a raw callback pointer (VerifyMessageParams) or a
        /// managed CertSubjectLookup delegate (VerifyDetachedParams) that the marshaler turns into
        /// a function pointer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(ref VerifyMessageParams verifyParams, uint p1, IntPtr p2, UInt32 p3, IntPtr p4,
            ref UInt32 p5, ref IntPtr p6);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyMessageSignature(ref VerifyDetachedParams verifyParams, uint p1, IntPtr p2, UInt32 p3, IntPtr p4,
            ref UInt32 p5, ref IntPtr p6);

        /// <summary>
        /// As with the overloads above, these two differ only in the parameter struct;
        /// VerifyMailSignature uses the first and VerifyDetachedMailSignature the second. p5 and
        /// sizes point to unmanaged arrays of content addresses and lengths, and p4 gives how many
        /// entries of them are read.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(ref VerifyMessageParams verifyParams, uint p1, IntPtr p2, UInt32 p3,
            UInt32 p4, IntPtr p5, IntPtr sizes, ref IntPtr p7);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptVerifyDetachedMessageSignature(ref VerifyDetachedParams verifyParams, uint p1, IntPtr p2, UInt32 p3,
            UInt32 p4, IntPtr p5, IntPtr sizes, ref IntPtr p7);

        public static readonly UInt32 CryptErrorNotFound = 0x80092004;
        public static readonly UInt32 CryptErrorNoSigner = 0x8009200C;
        public static readonly UInt32 CertEncodingPkcs = 0x00000011;
        public static readonly UInt32 CertNameX509 = 0x00000013;
        public static readonly UInt32 CryptHashFlag = 0x00000002;

        /// <summary>
        /// Structs here are laid out sequentially by default, so the field order and types must
        /// stay as declared for the native side to read them correctly.
        /// </summary>
        public struct CertPublicKeyInfo
        {
            public AlgorithmIdentifier Algorithm;
            public CertRdnAttribute PublicKey;
        }

        public struct FileTime
        {
            public UInt32 dwLowDateTime;
            public UInt32 dwHighDateTime;
        }

        public struct CertEncodingInfo
        {
            public UInt32 EncodingType;
            public IntPtr Handle;
            public UInt32 Flags;
            public IntPtr Pointer;
            public IntPtr Context;
        }

        /// <summary>
        /// cbSize must hold Marshal.SizeOf of this struct, as the verify methods do for their own
        /// parameter structs.
        /// </summary>
        public struct SignMessageParams
        {
            public UInt32 cbSize;
            public UInt32 EncodingType;
            public IntPtr SigningCertificate;
            public AlgorithmIdentifier HashAlgorithm;
            public IntPtr HashAuxInfo;
            public UInt32 CertCount;
            public IntPtr CertArray;
            public UInt32 CrlCount;
            public IntPtr CrlArray;
            public UInt32 AuthAttrCount;
            public IntPtr AuthAttrArray;
            public UInt32 UnauthAttrCount;
            public IntPtr UnauthAttrArray;
            public UInt32 Flags;
            public UInt32 InnerContentType;
            public AlgorithmIdentifier SignatureAlgorithm;
            public IntPtr AuxInfo;
        }

        public struct CertInfo
        {
            public UInt32 Version;
            public CertNameBlob SerialNumber;
            public AlgorithmIdentifier SignatureAlgorithm;
            public CertNameBlob Issuer;
            public FileTime NotBefore;
            public FileTime NotAfter;
            public CertNameBlob Subject;
            public CertPublicKeyInfo SubjectPublicKeyInfo;
            public CertRdnAttribute IssuerUniqueId;
            public CertRdnAttribute SubjectUniqueId;
            public UInt32 ExtensionCount;
            public IntPtr Extensions;
        }

        /// <summary>
        /// SignerCertCallback is a raw pointer here; VerifyMailSignature leaves it zero, so no
        /// managed lookup runs and SignerCertificate is left untouched.
        /// </summary>
        public struct VerifyMessageParams
        {
            public UInt32 cbSize;
            public UInt32 EncodingType;
            public IntPtr CryptProvider;
            public IntPtr SignerCertCallback;
            public IntPtr CallbackArgument;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertNameBlob
        {
            public Int32 DataSize;
            public IntPtr DataBuffer;
        }

        public struct CryptDataBlob
        {
            public UInt32 DataLength;
            public IntPtr DataPointer;
        }

        public struct CertRdnAttribute
        {
            public Int32 ValueType;
            public IntPtr ValuePointer;
            public UInt32 ValueLength;
        }

        /// <summary>
        /// Same layout as VerifyMessageParams except that the callback field is a CertSubjectLookup
        /// delegate, which lets GetSignerCertificate run during verification.
        /// </summary>
        public struct VerifyDetachedParams
        {
            public UInt32 cbSize;
            public UInt32 EncodingType;
            public IntPtr CryptProvider;
            public CertSubjectLookup SignerCertCallback;
            public IntPtr CallbackArgument;
        }


        public struct EncryptMessageParams
        {
            public UInt32 cbSize;
            public UInt32 EncodingType;
            public IntPtr RecipientCerts;
            public AlgorithmIdentifier ContentEncryptionAlgorithm;
            public IntPtr EncryptionAuxInfo;
            public UInt32 Flags;
            public UInt32 InnerContentType;
        }


        public struct CryptStoreParams
        {
            public IntPtr ProviderHandle;
            public IntPtr ProviderName;
            public UInt32 ProviderType;
            public UInt32 Flags;
            public UInt32 ContextFlags;
            public IntPtr StorePointer;
            public UInt32 StoreSize;
        }

        public struct CryptDataHeader
        {
            public uint cbSize;
            public IntPtr Pointer;
            public uint Count;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CryptBlobArray
        {
            public IntPtr PointerArray;
            public UInt32 ArrayCount;
            public IntPtr ArrayPointer;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContextA(ref IntPtr p0, string p1, string p2, uint p3, uint p4);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr p0, uint p1);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptEncodeObject(UInt32 encodingType, IntPtr p1, IntPtr structInfo, IntPtr p3, ref UInt32 p4);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDecodeObject(UInt32 encodingType, IntPtr p1, IntPtr p2, UInt32 p3, UInt32 p4, IntPtr structInfo,
            ref UInt32 p6);

        /// <summary>
        /// WriteCallback has the StreamOutputCallback shape, which OnStreamOutput matches;
        /// CallbackArgument is handed back to it on each call.
        /// </summary>
        public struct CryptMsgStreamInfo
        {
            public int Kind;
            public StreamOutputCallback WriteCallback;
            public IntPtr CallbackArgument;
        }

        public struct KeyProviderInfo
        {
            public string Password;
            public bool Persist;
            public CryptDataBlob PfxBlob;
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern UInt32 CertNameToStrW(UInt32 encodingType, IntPtr p1, UInt32 p2, IntPtr p3, UInt32 p4);

        /// <summary>
        /// Takes a CryptMsgStreamInfo by reference, through which the decoder passes its output to
        /// the WriteCallback in chunks.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(UInt32 p0, UInt32 p1, UInt32 p2, IntPtr p3, IntPtr recipientInfo,
            ref CryptMsgStreamInfo p5);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgClose(IntPtr p0);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgUpdate(IntPtr p0, byte[] p1, UInt32 p2, bool p3);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr p0, UInt32 p1, UInt32 p2, IntPtr p3, ref UInt32 p4);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptMsgControl(IntPtr p0, UInt32 p1, UInt32 p2, IntPtr p3);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(IntPtr p0, UInt32 p1, IntPtr p2, ref IntPtr p3,
            ref UInt32 p4, ref Boolean p5);

        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(IntPtr p0, UInt32 encodingType, IntPtr pCertId);

        /// <summary>
        /// OnStreamOutput matches this shape, naming the parameters callbackArgument, data, length
        /// and final.
        /// </summary>
        public delegate bool StreamOutputCallback(IntPtr p0, IntPtr p1, int p2, bool p3);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct AlgorithmIdentifier
        {
            public string ObjectId;
            public CertNameBlob Parameters;
        }

        /// <summary>
        /// GetSignerCertificate matches this shape; the certificate context it returns is the one
        /// the native verifier treats as the signer.
        /// </summary>
        public delegate IntPtr CertSubjectLookup(IntPtr callbackArgument, UInt32 encodingType, IntPtr p2, IntPtr p3);

        public struct DecryptMessageParams
        {
            public UInt32 cbSize;
            public UInt32 EncodingType;
            public UInt32 CertStoreCount;
            public IntPtr CertStoreArray;
            public UInt32 Flags;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr p0, UInt32 p1, IntPtr p2, UInt32 p3, ref IntPtr p4);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptHashData(IntPtr p0, byte[] p1, UInt32 dataLength, UInt32 p3);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr p0);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr p0, UInt32 p1, byte[] p2, ref UInt32 p3, UInt32 p4);

        /// <summary>
        /// Returns the hash of data followed by extraData, the same result as hashing their
        /// concatenation; a null or empty extraData adds nothing. algorithmId is a CryptoAPI
        /// algorithm id, with 0 meaning MD5. Example: ComputeDigest(0x800C, bytes, null) skips the
        /// managed branch, selects the AES provider type and returns the 32-byte SHA-256 value.
        /// </summary>
        protected internal static byte[] ComputeDigest(UInt32 algorithmId, byte[] data, byte[] extraData)
        {
            // The if governs only the try statement: for MD5 or 0 the managed MD5 runs, and any
            // exception it throws is swallowed, so control falls through to the native path below
            // with the same arguments.
            if (algorithmId == 0 || algorithmId == 0x00008003) //CALG_MD5
            try
            {
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // With no extra data a single ComputeHash call gives the whole result, and Clear
                // releases the provider before returning.
                if (extraData == null)
                {
                    var dataHash = md5.ComputeHash(data);
                    md5.Clear();
                    return dataHash;
                }

                if (extraData.Length == 0)
                {
                    var plainHash = md5.ComputeHash(data);
                    md5.Clear();
                    return plainHash;
                }

                // TransformBlock feeds data without finishing the hash; TransformFinalBlock then
                // appends extraData and completes it, so Hash holds MD5 of data followed by
                // extraData.
                md5.TransformBlock(data, 0, data.Length, data, 0);
                md5.TransformFinalBlock(extraData, 0, extraData.Length);
                var combinedHash = md5.Hash;
                md5.Clear();
                return combinedHash;
            }
            catch (Exception)
            {
            }

            // Native path. The defaults are the full RSA provider type with the default provider,
            // chosen by passing a null name.
            var provider = IntPtr.Zero;
            UInt32 provRsaFull = 1; //PROV_RSA_FULL
            UInt32 provRsaAes = 24; //PROV_RSA_AES
            var providerType = provRsaFull;
            string providerName = null;
            UInt32 newKeySet = 0x8; //CRYPT_NEWKEYSET
            var verifyContext = 0xF0000000; //CRYPT_VERIFYCONTEXT;
            UInt32 algSha256 = 0x0000800C; //CALG_SHA_256
            UInt32 algMd5 = 0x00008003; //CALG_MD5
            // Zero is mapped to MD5 here as well, so a call that reached this point after the
            // managed MD5 branch threw still gets an MD5 digest.
            if (algorithmId == 0)
            {
                algorithmId = algMd5;
            }

            // SHA-256 uses the AES-capable provider type and the provider named in the string;
            // every other id stays on the full RSA type.
            if (algorithmId == algSha256)
            {
                providerName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                providerType = provRsaAes;
            }

            // A verify-only context needs no stored key container. If acquiring it fails, the call
            // is retried once with the new-key-set flag added, and a second failure throws with
            // the last Win32 error.
            var acquired = CryptAcquireContextA(ref provider, null, providerName, providerType, verifyContext);
            if (!acquired)
            {
                acquired = CryptAcquireContextA(ref provider, null, providerName, providerType, newKeySet | verifyContext);
                if (!acquired)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }

            var hashHandle = IntPtr.Zero;

            // The error code is read before CryptReleaseContext runs, so the exception reports the
            // create failure rather than the error of a later call; the error paths below follow
            // the same order.
            if (!CryptCreateHash(provider, algorithmId, IntPtr.Zero, 0, ref hashHandle))
            {
                var createError = Marshal.GetLastWin32Error();
                CryptReleaseContext(provider, 0);
                throw new System.ComponentModel.Win32Exception(createError);
            }

            // Null or empty data returns null instead of a digest. For MD5, null data makes the
            // managed ComputeHash throw, the catch falls through, and this check returns null;
            // empty data has already produced the empty-input MD5 hash there.
            if (data == null)
            {
                return null;
            }

            if (data.Length == 0)
            {
                return null;
            }

            // Hashing data and then extraData in two CryptHashData calls gives the same digest as
            // hashing their concatenation, matching the managed branch.
            if (!CryptHashData(hashHandle, data, (UInt32)data.Length, 0))
            {
                var hashError = Marshal.GetLastWin32Error();
                CryptDestroyHash(hashHandle);
                CryptReleaseContext(provider, 0);
                throw new System.ComponentModel.Win32Exception(hashError);
            }

            if (extraData != null)
            {
                if (extraData.Length > 0)
                {
                    if (!CryptHashData(hashHandle, extraData, (UInt32)extraData.Length, 0))
                    {
                        var extraError = Marshal.GetLastWin32Error();
                        CryptDestroyHash(hashHandle);
                        CryptReleaseContext(provider, 0);
                        throw new System.ComponentModel.Win32Exception(extraError);
                    }
                }
            }

            // hashSize starts as the 128-byte capacity of hashBuffer. CryptGetHashParam overwrites
            // it with the real digest length, for example 16 for MD5 or 32 for SHA-256, and only
            // that many bytes are copied out.
            var hashBuffer = new byte[128];
            UInt32 hashSize = 128;
            UInt32 hashValueParam = 2; //HP_HASHVAL;
            if (!CryptGetHashParam(hashHandle, hashValueParam, hashBuffer, ref hashSize, 0))
            {
                var paramError = Marshal.GetLastWin32Error();
                CryptDestroyHash(hashHandle);
                CryptReleaseContext(provider, 0);
                throw new System.ComponentModel.Win32Exception(paramError);
            }

            // The hash object is destroyed before its provider context is released, the same order
            // used on every error path above.
            var digest = new byte[(int)hashSize];
            Buffer.BlockCopy(hashBuffer, 0, digest, 0, (int)hashSize);
            CryptDestroyHash(hashHandle);
            CryptReleaseContext(provider, 0);
            return digest;
        }

        /// <summary>
        /// State for OnStreamOutput: outputBuffer receives the bytes, outputCapacity is the size it
        /// checks against, and outputLength counts the bytes written so far. outputBuffer must
        /// exist before any chunk is copied into it.
        /// </summary>
        private byte[] outputBuffer;
        private UInt32 outputCapacity;
        private UInt32 outputLength;
        /// <summary>
        /// Filled by GetSignerCertificate during VerifyDetachedMailSignature, so it reflects the
        /// last lookup made through this instance.
        /// </summary>
        public Certificate SignerCertificate;
        /// <summary>
        /// Dotted object identifier of MD5, in the string form that AlgorithmIdentifier.ObjectId
        /// takes.
        /// </summary>
        public static string Md5Oid = "1.2.840.113549.2.5";

        /// <summary>
        /// Returns the error code saved by the most recent failed import call, since each import
        /// sets SetLastError.
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Appends each chunk handed over by the native stream to outputBuffer at outputLength. A
        /// chunk that would bring the total to outputCapacity - 1 or more is dropped. Example: with
        /// capacity 100 and 90 bytes stored, a 9-byte chunk gives 99, which is not below 99, so it
        /// is skipped, while an 8-byte chunk is copied and outputLength becomes 98. The method
        /// returns true whether or not the chunk was kept.
        /// </summary>
        private bool OnStreamOutput(IntPtr callbackArgument, IntPtr data, int length, bool final)
        {
            if (outputLength + length >= (outputCapacity - 1))
            {
                return true;
            }

            // A zero-length chunk needs no copy.
            if (length == 0)
            {
                return true;
            }

            Marshal.Copy(data, outputBuffer, (int)outputLength, length);
            outputLength += (UInt32)length;

            return true;
        }

        /// <summary>
        /// Finds the certificate matching signerId in the store supplied by the verifier, records
        /// it in SignerCertificate and hands the same context back. If no certificate matches, the
        /// zero handle is both stored and returned.
        /// </summary>
        private IntPtr GetSignerCertificate(IntPtr callbackArgument, UInt32 encodingType, IntPtr signerId, IntPtr certStore)
        {
            var certContext = CertGetSubjectCertificateFromStore(certStore, encodingType, signerId);
            SignerCertificate = new Certificate();
            SignerCertificate.Context = certContext;

            return certContext;
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the arguments.
        /// </summary>
        protected internal static Certificate SignMail(Mail mail, bool detached)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }

        /// <summary>
        /// Adds a byte offset to a pointer, using 32-bit arithmetic when pointers are four bytes
        /// wide and 64-bit arithmetic otherwise. Example: pointer 0x1000 with offset 8 gives 0x1008
        /// at either width.
        /// </summary>
        private static IntPtr OffsetPointer(IntPtr pointer, int offset)
        {
            int address;
            if (Marshal.SizeOf(typeof(IntPtr)) == Marshal.SizeOf(typeof(int)))
            {
                address = pointer.ToInt32() + offset;
                return new IntPtr(address);
            }
            else
            {
                long longAddress = pointer.ToInt64() + offset;
                return new IntPtr(longAddress);
            }
        }

        /// <summary>
        /// Checks a detached signature in which the last attachment holds the signature bytes and
        /// the body before it is the signed content. On success it returns a Certificate wrapping
        /// the signer context from the native verifier; on failure it throws a Win32Exception built
        /// from the last Win32 error. A mail with no attachments throws before any unmanaged memory
        /// is allocated.
        /// </summary>
        protected internal static Certificate VerifyMailSignature(Mail mail)
        {
            var attachments = mail.Attachments;
            if (attachments.Length == 0)
            {
                throw new Exception("Invalid message signature");
            }

            // The final attachment is taken as the signature; its m_startIndex marks where it
            // begins in Mail.Content, and so where the signed content ends.
            var signature = attachments[attachments.Length - 1];
            // contentStart is the Index of the cursor returned by cr, replaced by the Index of the
            // cursor DB returns when that is not null.
            var cursor = (ByteCursor)mail.Content;
            cursor = ByteCursor.cr(cursor, mail.AV);
            var contentStart = cursor.Index;
            if ((cursor = cursor.DB()) != null)
            {
                contentStart = cursor.Index;
            }

            // Two bytes are trimmed from the end when the span is longer than two. Example:
            // contentStart 120 and a signature start of 620 give 500, trimmed to 498; a span of 2
            // or less is passed unchanged.
            int contentLength = signature.m_startIndex - contentStart;
            if (contentLength > 2)
            {
                contentLength -= 2;
            }

            // Space for two entries is allocated in each array, but contentCount is 1, so only the
            // first slot of each is written and read. The body bytes get their own unmanaged
            // block, whose address goes into slot 0 and whose length goes into the first 4 bytes
            // of the sizes array.
            var contentPointers = Marshal.AllocHGlobal(2 * IntPtr.Size);
            var contentSizes = Marshal.AllocHGlobal(2 * IntPtr.Size);
            var contentBuffer = Marshal.AllocHGlobal(contentLength);
            Marshal.Copy(mail.Content, contentStart, contentBuffer, contentLength);
            Marshal.WriteIntPtr(contentPointers, contentBuffer);
            Marshal.WriteInt32(contentSizes, contentLength);

            // The attachment's bytes are copied to unmanaged memory as the encoded signature blob.
            var signatureData = signature.Content;
            var signatureLength = (UInt32)signatureData.Length;
            var signatureBuffer = Marshal.AllocHGlobal(signatureData.Length);
            Marshal.Copy(signatureData, 0, signatureBuffer, signatureData.Length);

            UInt32 contentCount = 1;
            var signerContext = IntPtr.Zero;

            var verified = false;
            var verifyParams = new VerifyMessageParams();
            verifyParams.cbSize = (UInt32)Marshal.SizeOf(typeof(VerifyMessageParams));
            // Both encoding bits are set so the native call can decode the PKCS #7 message and the
            // X.509 certificates inside it.
            verifyParams.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            verifyParams.CryptProvider = IntPtr.Zero;
            verifyParams.SignerCertCallback = IntPtr.Zero;
            verifyParams.CallbackArgument = IntPtr.Zero;
            verified = CryptVerifyDetachedMessageSignature(ref verifyParams, 0, signatureBuffer, signatureLength, contentCount,
                contentPointers, contentSizes, ref signerContext);

            // All four unmanaged blocks are freed before the result is checked, so both the
            // success path and the throwing path release them.
            Marshal.FreeHGlobal(signatureBuffer);
            Marshal.FreeHGlobal(contentPointers);
            Marshal.FreeHGlobal(contentSizes);
            Marshal.FreeHGlobal(contentBuffer);
            if (!verified)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            // The caller receives the signer context through m_hCertContext, and no context is
            // released here.
            var certificate = new Certificate();
            certificate.m_hCertContext = signerContext;
            return certificate;
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the mail.
        /// </summary>
        protected internal Certificate VerifyMailSignatureUnsupported(Mail mail)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }

        /// <summary>
        /// Does the same extraction and verification as VerifyMailSignature, but passes
        /// GetSignerCertificate as the signer lookup. After the call, SignerCertificate holds
        /// whatever certificate that callback found, if it ran.
        /// </summary>
        protected internal Certificate VerifyDetachedMailSignature(Mail mail)
        {
            var attachments = mail.Attachments;
            if (attachments.Length == 0)
            {
                throw new Exception("Invalid message signature");
            }

            var signature = attachments[attachments.Length - 1];
            var cursor = (ByteCursor)mail.Content;
            cursor = ByteCursor.cr(cursor, mail.AV);
            var contentStart = cursor.Index;
            if ((cursor = cursor.DB()) != null)
            {
                contentStart = cursor.Index;
            }

            int contentLength = signature.m_startIndex - contentStart;
            if (contentLength > 2)
            {
                contentLength -= 2;
            }

            var contentPointers = Marshal.AllocHGlobal(2 * IntPtr.Size);
            var contentSizes = Marshal.AllocHGlobal(2 * IntPtr.Size);
            var contentBuffer = Marshal.AllocHGlobal(contentLength);
            Marshal.Copy(mail.Content, contentStart, contentBuffer, contentLength);
            Marshal.WriteIntPtr(contentPointers, contentBuffer);
            Marshal.WriteInt32(contentSizes, contentLength);

            var signatureData = signature.Content;
            var signatureLength = (UInt32)signatureData.Length;
            var signatureBuffer = Marshal.AllocHGlobal(signatureData.Length);
            Marshal.Copy(signatureData, 0, signatureBuffer, signatureData.Length);

            UInt32 contentCount = 1;
            var signerContext = IntPtr.Zero;

            var verified = false;
            var verifyParams = new VerifyDetachedParams();
            verifyParams.cbSize = (UInt32)Marshal.SizeOf(typeof(VerifyDetachedParams));
            verifyParams.EncodingType = Pkcs7AsnEncoding | X509AsnEncoding;
            verifyParams.CryptProvider = IntPtr.Zero;
            // The delegate is marshaled as a native function pointer for this call, and through it
            // GetSignerCertificate writes to this instance's SignerCertificate.
            verifyParams.SignerCertCallback = GetSignerCertificate;
            verifyParams.CallbackArgument = IntPtr.Zero;
            verified = CryptVerifyDetachedMessageSignature(ref verifyParams, 0, signatureBuffer, signatureLength, contentCount,
                contentPointers, contentSizes, ref signerContext);

            Marshal.FreeHGlobal(signatureBuffer);
            Marshal.FreeHGlobal(contentPointers);
            Marshal.FreeHGlobal(contentSizes);
            Marshal.FreeHGlobal(contentBuffer);
            if (!verified)
            {
                throw new System.ComponentModel.Win32Exception();
            }

            var certificate = new Certificate();
            certificate.m_hCertContext = signerContext;
            return certificate;
        }

        /// <summary>
        /// Always throws NotSupportedException; no data is signed.
        /// </summary>
        protected internal byte[] SignDataWithCertificate(Mail mail, Certificate certificate, byte[] data)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }

        /// <summary>
        /// Always throws NotSupportedException; no data is decrypted.
        /// </summary>
        protected internal static byte[] DecryptMessage(Mail mail, IntPtr c, byte[] s)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }

        /// <summary>
        /// Always throws NotSupportedException; no data is encrypted.
        /// </summary>
        protected internal static byte[] EncryptMessage(IntPtr[] c, byte[] s, string v)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the certificate context or algorithm.
        /// </summary>
        public static byte[] EncryptDataWithCertificate(IntPtr certContext, byte[] data, string algorithm)
        {
            throw new System.NotSupportedException(
                "Message digital signature is not supported in .NET Compact Framework!");
        }
    }
}
