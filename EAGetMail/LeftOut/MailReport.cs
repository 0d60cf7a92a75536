/*
 * Presents a parsed delivery report as read-only public properties over internal fields that code
 * in the same assembly fills in. Every string field starts with a non-null default. The error code
 * defaults to "500", the description to "unknown error", and the rest to empty strings. The header
 * collection is created at construction, so a report that was only partly filled still returns
 * usable values and no null.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using EAGetMail;

namespace EAGetMail
{
    public sealed class MailReport
    {

        /// <summary>
        /// Holds the enum's zero value until it is assigned.
        /// </summary>
        internal DeliveryReportType deliveryReportType;

        /// <summary>
        /// Report Type
        /// </summary>
        public DeliveryReportType ReportType
        {
            get
            {
                return deliveryReportType;
            }
        }
        
        /// <summary>
        /// Created here so OriginalHeaders returns an empty collection, not null, when no headers
        /// were recorded.
        /// </summary>
        internal HeaderCollection originalHeaders = new HeaderCollection();
        
        /// <summary>
        /// Original message headers
        /// </summary>
        public HeaderCollection OriginalHeaders
        {
            get
            {
                return originalHeaders;
            }
        }

        /// <summary>
        /// The original-message fields stay empty strings when the report does not carry them.
        /// </summary>
        internal string originalSender = "";

        /// <summary>
        /// Orignal sender
        /// </summary>
        public string OriginalSender
        {
            get
            {
                return originalSender;
            }
        }

        internal string originalRecipient = "";

        /// <summary>
        /// Original recipient
        /// </summary>
        public string OriginalRecipient
        {
            get
            {
                return originalRecipient;
            }
        }

        internal string originalSubject = "";

        /// <summary>
        /// Original message subject
        /// </summary>
        public string OriginalSubject
        {
            get
            {
                return originalSubject;
            }
        }

        internal string originalMessageId = "";

        /// <summary>
        /// Original message ID
        /// </summary>
        public string OriginalMessageID
        {
            get
            {
                return originalMessageId;
            }
        }

        /// <summary>
        /// Stays "500" unless a code is assigned, so an unparsed report reads as a generic failure.
        /// </summary>
        internal string errorCode = "500";

        /// <summary>
        /// Error code
        /// </summary>
        public string ErrCode
        {
            get
            {
                return errorCode;
            }
        }

        /// <summary>
        /// Paired with the "500" default above, so the code and the text agree when neither was
        /// set.
        /// </summary>
        internal string errorDescription = "unknown error";

        /// <summary>
        /// Error description
        /// </summary>
        public string ErrDescription
        {
            get
            {
                return errorDescription;
            }
        }

        /// <summary>
        /// Empty until the reporting MTA is assigned.
        /// </summary>
        internal string reportMta = "";

        /// <summary>
        /// Report MTA
        /// </summary>
        public string ReportMTA
        {
            get
            {
                return reportMta;
            }
        }

    }
}
