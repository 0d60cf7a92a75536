/*
 * Holds the StreamEntry objects of one storage and looks values up by property tag. A value can
 * sit in its own stream, whose tag comes from its name, or as a record inside a stream with tag 0.
 * A properties stream has tag 0 because its name yields no tag. The data and int lookups check
 * both forms in list order, while the string lookup only checks whole streams.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    class StreamCollection
    {
        ArrayList m_ar = new ArrayList();

        public void Add(StreamEntry entry)
        {
            m_ar.Add(entry);
        }

        public void Insert(int index, StreamEntry entry)
        {
            m_ar.Insert(index, entry);
        }

        public void Clear()
        {
            m_ar.Clear();
        }

        public Int32 Count
        {
            get { return m_ar.Count; }
        }

        public StreamEntry this[Int32 index]
        {
            get
            {
                return m_ar[index] as StreamEntry;
            }
        }

        /// <summary>
        /// Shallow copy: the new list holds the same StreamEntry objects, so edits made through
        /// either list affect both.
        /// </summary>
        public StreamCollection Copy()
        {
            StreamCollection copy = new StreamCollection();
            for (int i = 0; i < Count; i++)
            {
                copy.Add(this[i]);
            }

            return copy;
        }

        public void RemoveAt(int index)
        {
            m_ar.RemoveAt(index);
        }

        public StreamEntry FindStream(String name)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (0 == String.Compare(this[i].Name, name, true))
                {
                    return this[i];
                }
            }

            return null;
        }

        public StreamEntry FindStreamByTag(PropertyTag tag)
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
        /// Returns the first hit in list order, either a whole stream's bytes or a record's 8
        /// inline bytes. Returns null when nothing matches.
        /// </summary>
        public byte[] GetDataByTag(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    return this[i].Data;
                }
                else if (this[i].Tag == 0)
                {
                    StreamEntry entry = this[i];
                    PropertyRecord record = entry.Properties.FindByTag(tag);
                    if (record !=  null)
                    {
                        return record.Data;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 0 both when the stored value is 0 and when no stream or record has the tag, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public int GetIntByTag(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    return this[i].IntValue;
                }
                else if (this[i].Tag == 0)
                {
                    StreamEntry entry = this[i];
                    PropertyRecord record = entry.Properties.FindByTag(tag);

                    if (record != null)
                    {
                        return record.IntValue;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Records inside the properties stream are not searched, so a string kept only there
        /// yields an empty string.
        /// </summary>
        public String GetStringByTag(PropertyTag tag)
        {
            for (int count = Count, i = 0; i < count; i++)
            {
                if (this[i].Tag == tag)
                {
                    return this[i].StringValue;
                }
            }

            return "";
        }
    }
}
