/*
 * Holds the 16-byte property records parsed from a properties stream, in file order, so
 * SavePropertyRecords writes them back in the same order. Lookups scan linearly and the first
 * record with a tag wins.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    class PropertyCollection
    {
        ArrayList m_ar = new ArrayList();

        public void Add(PropertyRecord record)
        {
            m_ar.Add(record);
        }

        public void Insert(int index, PropertyRecord record)
        {
            m_ar.Insert(index, record);
        }

        public void Clear()
        {
            m_ar.Clear();
        }

        public Int32 Count
        {
            get { return m_ar.Count; }
        }

        public void RemoveAt(int index)
        {
            m_ar.RemoveAt(index);
        }

        public PropertyRecord this[Int32 index]
        {
            get
            {
                return m_ar[index] as PropertyRecord;
            }
        }

        /// <summary>
        /// Removes only the first record with the tag. The break is required because count was
        /// cached before the loop and removal shifts later indices.
        /// </summary>
        public void RemoveByTag(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the 8 inline value bytes of the first matching record, or null when no record
        /// has the tag.
        /// </summary>
        public byte[] GetData(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    return this[i].Data;
                }
            }
            return null;
        }

        public PropertyRecord FindByTag(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    return this[i];
                }
            }
            return null;
        }
    }
}
