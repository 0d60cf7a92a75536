/*
 * Keeps the child OleStorage nodes of one storage in enumeration order and owns them. Dispose and
 * RemoveByPrefix dispose the nodes they drop, while Clear only empties the list.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    class StorageCollection: IDisposable
    {
        ArrayList m_ar = new ArrayList();

        private bool m_disposed = false;

        public void Add(OleStorage storage)
        {
            m_ar.Add(storage);
        }

        public void Clear()
        {
            m_ar.Clear();
        }

        public Int32 Count
        {
            get { return m_ar.Count; }
        }


        public OleStorage this[Int32 index]
        {
            get
            {
                return m_ar[index] as OleStorage;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        this[i].Dispose();
                    }
                    Clear();
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Case-insensitive exact name match; the first match wins, and null means no node has that
        /// name.
        /// </summary>
        public OleStorage FindStorage(String name)
        {
            for (int i = 0; i < Count; i++)
            {
                if (0 == String.Compare(this[i].Name, name, true))
                {
                    return this[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Matches names that start with prefix, ignoring case; a name shorter than prefix never
        /// matches.
        /// </summary>
        public OleStorage FindStorageByPrefix(String prefix)
        {
            for (int i = 0; i < Count; i++)
            {
                if (0 == String.Compare(this[i].Name, 0, prefix, 0, prefix.Length, true))
                {
                    return this[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the list from the non-matching nodes, keeping their original order, and
        /// disposes each matching node. Afterwards no remaining node's name starts with prefix.
        /// </summary>
        public void RemoveByPrefix(String prefix)
        {
            ArrayList kept = new ArrayList();

            for (int i = 0; i < m_ar.Count; i++)
            {
                if (0 != String.Compare(this[i].Name, 0, prefix, 0, prefix.Length, true))
                {
                    kept.Add(this[i]);
                }
                else
                {
                    this[i].Dispose();
                }
            }

            m_ar.Clear();

            for (int j = 0; j < kept.Count; j++)
            {
                m_ar.Add(kept[j]);
            }
        }
    }
}
