/*
 * Carries a mail server's error reply as an exception: the error code and message, and optionally
 * the server, the command sent before the error and the conversation text. Each of these can be
 * set after construction. The message text is kept here, not passed to the base Exception, and the
 * Message property is overridden to return it.
 */
using System;

namespace EAGetMail
{
    public class MailServerException : Exception
    {
        /// <summary>
        /// Null until Server is assigned. The constructor sets only the code and the message.
        /// </summary>
        protected MailServer m_server;
        protected string m_errorCode = "";
        protected string m_errorMessage = "";
        protected string m_previousCommand = "";
        protected string m_conversation = "";

        public MailServerException(string errorCode, string errorMessage)
        {
            m_errorCode = errorCode;
            m_errorMessage = errorMessage;
        }

        public string ErrorCode
        {
            get
            {
                return m_errorCode;
            }

            set
            {
                m_errorCode = value;
            }
        }

        /// <summary>
        /// Returns the stored message instead of the base text, so a later ErrorMessage assignment
        /// also changes Message.
        /// </summary>
        public override string Message
        {
            get
            {
                return m_errorMessage;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return m_errorMessage;
            }

            set
            {
                m_errorMessage = value;
            }
        }

        public string PreviousCommand
        {
            get
            {
                return m_previousCommand;
            }

            set
            {
                m_previousCommand = value;
            }
        }

        public MailServer Server
        {
            get
            {
                return m_server;
            }

            set
            {
                m_server = value;
            }
        }

        public string Conversation
        {
            get
            {
                return m_conversation;
            }

            set
            {
                m_conversation = value;
            }
        }
    }
}
