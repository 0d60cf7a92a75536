using System;
using System.IO;

namespace EAGetMail
{
    /// <summary>
    /// The blank Outlook .msg that SaveAsOMSG fills, shipped as the embedded resource BlankMessage.msg.
    /// </summary>
    internal class MsgTemplate
    {
        private static byte[] m_blankMessage = null;

        /// <summary>
        /// Gets the bytes of the blank .msg compound file.
        /// </summary>
        public static byte[] BlankMessage
        {
            get
            {
                // The bytes are read from the resource on first access and cached. Later calls
                // return the same array instance, so callers must not modify it.
                if (m_blankMessage == null)
                {
                    using (Stream s = typeof(MsgTemplate).Assembly.GetManifestResourceStream("EAGetMail.BlankMessage.msg"))
                    {
                        byte[] data = new byte[s.Length];
                        // ReadExactly throws if the resource yields fewer than s.Length bytes.
                        s.ReadExactly(data, 0, data.Length);
                        m_blankMessage = data;
                    }
                }
                return m_blankMessage;
            }
        }
    }
}
