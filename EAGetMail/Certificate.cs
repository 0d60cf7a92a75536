using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EAGetMail
{
    /// <summary>
    /// A CryptoAPI certificate context and the store it was found in; Windows only.
    /// </summary>
    public class Certificate
    {
        /// <summary>
        /// System store locations.
        /// </summary>
        public enum CertificateStoreLocation : uint
        {
            CERT_SYSTEM_STORE_CURRENT_USER = 0x10000,
            CERT_SYSTEM_STORE_LOCAL_MACHINE = 0x20000
        }

        private const uint CERT_STORE_PROV_SYSTEM_W = 10;
        private const uint X509_PKCS7_ENCODING = 0x10001;

        internal IntPtr m_hCertContext = IntPtr.Zero;
        private IntPtr m_hStore = IntPtr.Zero;

        /// <summary>
        /// Creates an empty certificate.
        /// </summary>
        public Certificate()
        {
        }

        /// <summary>
        /// Gets or sets the certificate context (PCCERT_CONTEXT); IntPtr.Zero when none.
        /// </summary>
        public IntPtr Context
        {
            get { return m_hCertContext; }
            set { m_hCertContext = value; }
        }

        /// <summary>
        /// Gets the certificate store (HCERTSTORE) the certificate was found in.
        /// </summary>
        public IntPtr Store
        {
            get { return m_hStore; }
        }

        /// <summary>
        /// Opens a system store and finds the certificate that certInfo (CERT_INFO) names
        /// by issuer and serial number; throws if it is not there.
        /// </summary>
        public void FindCertId(IntPtr certInfo, CertificateStoreLocation location, string storeName)
        {
            // Releases any earlier context and store first, so a second lookup never keeps the old
            // store open or overwrites live handles.
            Unload();
            IntPtr name = Marshal.StringToHGlobalUni(storeName);
            m_hStore = SecureMailCrypto.CertOpenStore((IntPtr)CERT_STORE_PROV_SYSTEM_W, 0, IntPtr.Zero, (uint)location, name);
            // Frees the name buffer before the null check, so it is released whether or not the
            // store opened.
            Marshal.FreeHGlobal(name);
            if (m_hStore == IntPtr.Zero)
                throw new Win32Exception();

            FindCertId(certInfo);
        }

        /// <summary>
        /// Finds the certificate that certInfo names in the loaded store; throws if it is not there.
        /// </summary>
        public void FindCertId(IntPtr certInfo)
        {
            // Needs a store already opened by the other overload. The old context is kept until a
            // new one is found, so a failed lookup leaves this object as it was.
            IntPtr context = SecureMailCrypto.CertGetSubjectCertificateFromStore(m_hStore, X509_PKCS7_ENCODING, certInfo);
            if (context == IntPtr.Zero)
                throw new Win32Exception();

            if (m_hCertContext != IntPtr.Zero)
                SecureMailCrypto.CertFreeCertificateContext(m_hCertContext);
            m_hCertContext = context;
        }

        /// <summary>
        /// Frees the certificate context and closes the store.
        /// </summary>
        public void Unload()
        {
            // Frees the context before the store it came from is closed.
            if (m_hCertContext != IntPtr.Zero)
            {
                SecureMailCrypto.CertFreeCertificateContext(m_hCertContext);
                m_hCertContext = IntPtr.Zero;
            }

            if (m_hStore != IntPtr.Zero)
            {
                SecureMailCrypto.CertCloseStore(m_hStore, 0);
                m_hStore = IntPtr.Zero;
            }
        }
    }
}
