/*
 * Holds one downloaded-message record whose values anyone can read but only code in the same
 * assembly can set.
 */
using System;

namespace EAGetMail
{
    sealed class UidlEntry : IUIDLItemClass
    {
        /// <summary>
        /// Read-only view of the internal Uidl field below.
        /// </summary>
        public string UIDL
        {
            get
            {
                return Uidl;
            }
        }

        public string ServerUser { get; internal set; } = "";

        public string FileName { get; internal set; } = "";

        /// <summary>
        /// Defaults to the local time when the entry is created.
        /// </summary>
        public DateTimeOffset DownloadTime { get; internal set; } = DateTimeOffset.Now;

        public int Flags { get; internal set; }

        public int Index { get; internal set; }

        internal string Uidl = "";
    }
}
