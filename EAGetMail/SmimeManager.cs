/*
 * Unwraps S/MIME mail with the .NET Pkcs classes by decrypting enveloped data and by verifying
 * opaque signed data or detached multipart/signed signatures. Each operation records algorithm
 * names and OIDs in AlgorithmInformation as it decodes. The signature paths store the signer
 * certificate handle in SignerCertificate and take the last attachment as the signature blob.
 * Decrypted and opaque-signed content is rebuilt into a whole message by putting in front of it
 * the listed outer headers that the inner entity lacks.
 */
namespace EAGetMail
{
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

	/// <summary>
	/// Fields start empty and only those an operation sets are overwritten.
	/// </summary>
	public class SmimeAlgorithmInformation
	{
		/// <summary>
		/// Signer hash algorithm
		/// </summary>
		public string SignerHashAlgorithm = "";
		
		/// <summary>
		/// Signer hash algorithm Oid
		/// </summary>
		public string SignerHashOid = "";
		
		/// <summary>
		/// Content type of signer
		/// </summary>
		public string SignerContentType = "";

		/// <summary>
		/// Content type Oid of signer
		/// </summary>
		public string SignerContentOid = "";

		/// <summary>
		/// Encryption Algorithm
		/// </summary>
		public string EncryptionAlgorithm = "";
		
		/// <summary>
		/// Encryption Algorithm Oid
		/// </summary>
		public string EncryptionOid = "";
		
		/// <summary>
		/// Content Encryption Type
		/// </summary>
		public string EncryptionContentType = "";

		/// <summary>
		/// Content Encryption Type Oid
		/// </summary>
		public string EncryptionContentOid = "";

		/// <summary>
		/// Encryption key encryption algorithm
		/// </summary>
		public string EncryptionKeyEncryptionAlgorithm = "";

		/// <summary>
		/// Encryption key encryption algorithm Oid
		/// </summary>
		public string EncryptionKeyEncryptionOid = "";
	}

	internal class SmimeMessageProcessor
	{
		/// <summary>
		/// Shared across calls, so values from an earlier call stay in fields a later call does not
		/// set.
		/// </summary>
		public SmimeAlgorithmInformation AlgorithmInformation = new SmimeAlgorithmInformation();
		/// <summary>
		/// Set only when the first SignerInfo carries a certificate.
		/// </summary>
		public Certificate SignerCertificate;

		/// <summary>
		/// Returns the selected outer headers of mail that the decrypted entity lacks, followed by
		/// the decrypted bytes. Decode and Decrypt throw CryptographicException on malformed data
		/// or when no usable private key is found.
		/// </summary>
		public byte[] DecryptMessage(Mail mail, IntPtr certificateHandle, byte[] data)
		{
			// Decrypt message
			EnvelopedCms ec = new EnvelopedCms();

			// Decode EnvelopedCMS	
			ec.Decode(data);

			// Read from the decoded envelope before decryption, so these are recorded even if
			// Decrypt throws.
			AlgorithmInformation.EncryptionAlgorithm = ec.ContentEncryptionAlgorithm.Oid.FriendlyName;
			AlgorithmInformation.EncryptionOid = ec.ContentEncryptionAlgorithm.Oid.Value;
			AlgorithmInformation.EncryptionContentType = ec.ContentInfo.ContentType.FriendlyName;
			AlgorithmInformation.EncryptionContentOid = ec.ContentInfo.ContentType.Value;
			
			if( certificateHandle != IntPtr.Zero)
			{
				// A non-zero handle is wrapped and passed to Decrypt as an extra store; otherwise
				// Decrypt searches the certificate stores alone.
				X509Certificate2 cert = new X509Certificate2(certificateHandle);
				X509Certificate2Collection certs = new X509Certificate2Collection(cert);	

				// Decrypt using recipient's certificate
			    ec.Decrypt(certs);
			}
			else
			{
				// Decrypt using default system store
				ec.Decrypt();
			}

			// Only the first recipient's key-encryption algorithm is recorded.
			if(ec.RecipientInfos.Count > 0)
			{
				AlgorithmInformation.EncryptionKeyEncryptionAlgorithm = ec.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.FriendlyName;
				AlgorithmInformation.EncryptionKeyEncryptionOid = ec.RecipientInfos[0].KeyEncryptionAlgorithm.Oid.Value;
			}

			byte[] content = ec.ContentInfo.Content;
            
			StringBuilder sb = new StringBuilder();

			// Export message header
			int cnt = content.Length > 512 ? 512: content.Length;
			// Only the first 512 bytes, or fewer, are searched, so a header starting later counts
			// as absent and is copied from the outer mail.
			byte[] buf = new byte[cnt];
			Buffer.BlockCopy(content, 0, buf, 0, cnt);
			ByteCursor headerBlock = (ByteCursor)buf;		
			int start = 0, end = 0;
			string val = "";
			string[] arHeaders = {"Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject"};
			int nCount = arHeaders.Length;
			HeaderCollection headers = mail.Headers;
			// A header that TryReadHeaderField reports in the inner block is skipped; otherwise a
			// non-empty outer value becomes a Name:value line. Example: an inner entity holding
			// only Content-Type gains the From, To and Subject of the outer message.
			for(int i=0; i<nCount; i++)
			{
				if( MimeCodec.TryReadHeaderField(headerBlock, arHeaders[i], ref val, ref start, ref end) == true)
					continue;

				val = headers.GetValueOfKey(arHeaders[i]).Trim(" \r\n\t".ToCharArray());
				if(val.Length > 0)
				{
					sb.Append(arHeaders[i]);
					sb.Append(":");
					sb.Append(val);
					sb.Append("\r\n");
				}
			}

			// With no headers emitted, the result is just the decrypted content.
			byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
			byte[] fullMessage = new byte[headerBytes.Length + content.Length];
			if(headerBytes.Length > 0)
				Buffer.BlockCopy(headerBytes, 0, fullMessage, 0, headerBytes.Length); 
			
			// Export message entity
			Buffer.BlockCopy(content, 0, fullMessage, headerBytes.Length, content.Length);
			return fullMessage;		
		}

		/// <summary>
		/// Returns the signer certificate, or null when the first SignerInfo has none.
		/// </summary>
		public Certificate VerifySignature(Mail mail, bool verifySignatureOnly)
		{
			string sContentType = mail.Headers.GetValueOfKey("Content-Type").ToLower();
			if(sContentType.IndexOf("multipart/signed") != -1)
			{
				return VerifyMultipartSignature(mail, verifySignatureOnly);
			}
			else
			{
				// Check signature
				Attachment [] attachments = mail.Attachments;
				// A message with no attachments throws instead of returning null.
				if(attachments.Length == 0)
					throw new Exception("Invalid message signature");

				Attachment signature = attachments[attachments.Length - 1];

				SignedCms sc = new SignedCms();
				sc.Decode(signature.Content);

				AlgorithmInformation.SignerHashAlgorithm = sc.SignerInfos[0].DigestAlgorithm.FriendlyName;
				AlgorithmInformation.SignerHashOid = sc.SignerInfos[0].DigestAlgorithm.Value;
				AlgorithmInformation.SignerContentType = sc.ContentInfo.ContentType.FriendlyName;
				AlgorithmInformation.SignerContentOid = sc.ContentInfo.ContentType.Value;

				byte[] content = sc.ContentInfo.Content;

				// Export message header
				StringBuilder sb = new StringBuilder();
				// Here the whole inner content is searched for headers, not only its first 512
				// bytes.
				ByteCursor headerBlock = (ByteCursor)content;		
				int start = 0, end = 0;
				string val = "";

				string[] arHeaders = {"Received", "Reply-To", "Message-ID", "From", "To", "Cc", "Date", "Subject"};
				int nCount = arHeaders.Length;
				HeaderCollection headers = mail.Headers;
				for(int i=0; i<nCount; i++)
				{
					if( MimeCodec.TryReadHeaderField(headerBlock, arHeaders[i], ref val, ref start, ref end) == true)
						continue;

					val = headers.GetValueOfKey(arHeaders[i]).Trim(" \r\n\t".ToCharArray());
					if(val.Length > 0)
					{
						sb.Append(arHeaders[i]);
						sb.Append(":");
						sb.Append(val);
						sb.Append("\r\n");
					}
				}	

				byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());

				// Export message entity				
				byte[] fullMessage = new byte[headerBytes.Length + content.Length];

				if(headerBytes.Length > 0)
					Buffer.BlockCopy(headerBytes, 0, fullMessage, 0, headerBytes.Length); 

				Buffer.BlockCopy(content, 0, fullMessage, headerBytes.Length, content.Length);
				// The mail is reloaded before CheckSignature, so it already holds the inner
				// message if the check throws.
				mail.Load(fullMessage);
				
				Certificate signer = new Certificate();
				
				if(sc.SignerInfos.Count > 0 && sc.SignerInfos[0].Certificate != null)
				{
					// retrieve certificate handle
					signer.Context = sc.SignerInfos[0].Certificate.Handle;
					SignerCertificate = signer;
				}
				else
				{
                    signer = null;
				}

				// Throws CryptographicException on failure; true skips validating the signer
				// certificate chain.
				sc.CheckSignature(verifySignatureOnly);
				return signer;
			}
		}

		/// <summary>
		/// The signed bytes are cut from the raw message, from the line after the body start up to
		/// just before the signature part, and given to SignedCms as detached content.
		/// </summary>
		public Certificate VerifyMultipartSignature(Mail mail, bool verifySignatureOnly)
		{
			Attachment[] attachments = mail.Attachments;

			if(attachments.Length == 0)
				throw new Exception("Invalid message signature");

			Attachment signature = attachments[attachments.Length - 1];

			// Create a SignedCMS for Multipart/signed
			ByteCursor entity = (ByteCursor)mail.Content;
			// When SkipLine yields a cursor, the signed bytes start at its index instead of at the
			// body start.
			entity = ByteCursor.Advance(entity, mail.bodyIndex);
			int offset = entity.Index;
			ByteCursor fEntity;
			fEntity = entity.SkipLine();
			if(fEntity != null)
			{
				offset = fEntity.Index;
			}

			// Example: offset 100 and a signature part starting at 350 give 250, trimmed to 248,
			// so bytes 100 through 347 are verified.
			int nSize = signature.m_startIndex - offset;
			if(nSize > 2)
				nSize -= 2;
			byte[] signedContent = new byte[nSize];
			Buffer.BlockCopy(mail.Content, offset, signedContent, 0, nSize);

			ContentInfo ctx = new ContentInfo(signedContent);
			// true marks the signature as detached, so the blob is checked against signedContent.
			SignedCms sc = new SignedCms(ctx, true);

			sc.Decode(signature.Content);

			AlgorithmInformation.SignerHashAlgorithm = sc.SignerInfos[0].DigestAlgorithm.FriendlyName;
			AlgorithmInformation.SignerHashOid = sc.SignerInfos[0].DigestAlgorithm.Value;
			AlgorithmInformation.SignerContentType = sc.ContentInfo.ContentType.FriendlyName;
			AlgorithmInformation.SignerContentOid = sc.ContentInfo.ContentType.Value;
			
			Certificate signer = new Certificate();
				
			if(sc.SignerInfos.Count > 0 && sc.SignerInfos[0].Certificate != null)
			{
				// retrieve certificate handle
				signer.Context = sc.SignerInfos[0].Certificate.Handle;
				SignerCertificate = signer;
			}
			else
			{
				signer = null;
			}

			sc.CheckSignature(verifySignatureOnly);
			return signer;
		}
	}
}
