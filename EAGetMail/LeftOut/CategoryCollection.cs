/*
 * Keeps an ordered list of Category objects whose names are unique regardless of case. Add and
 * Remove both find entries through the same case-insensitive name search, and Count and Length
 * report the same number.
 */
using System.Collections;

namespace EAGetMail
{
    /// <summary>
    /// Category Collection
    /// </summary>
    public sealed class CategoryCollection
    {
        public int Count
        {
            get { return this.m_ar.Count; }
        }
        public int Length
        {
            get { return this.m_ar.Count; }
        }
        public void Clear()
        {
            m_ar.Clear();
        }
        public bool Exists(Category obj)
        {
            if (-1 == index(obj))
                return false;

            return true;
        }
        /// <summary>
        /// A category whose name differs only in case from an existing one, such as Work after
        /// work, is silently ignored.
        /// </summary>
        public void Add(Category obj)
        {
            if (Exists(obj))
            {
                return;
            }

            m_ar.Add(obj);
        }
        public void Remove(Category obj)
        {            
            int ss;

            if ((ss = index(obj)) == -1)
                return;
           
            m_ar.RemoveAt(ss);
        }
        /// <summary>
        /// Unlike Remove, an index outside 0..Count-1 makes ArrayList throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void RemoveAt(int index)
        {
            m_ar.RemoveAt(index);
        }

        public Category this[int index]
        {
            get { return m_ar[index] as Category; }
        }
        
        /// <summary>
        /// Returns the position of the first entry whose name matches c.Name ignoring case, or -1
        /// when there is none. A null c throws NullReferenceException.
        /// </summary>
        private int index(Category c)
        {
            for (int i = 0; i < m_ar.Count; i++)
            {
                Category sc = m_ar[i] as Category;
                if (string.Compare(c.Name, sc.Name, true) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private ArrayList m_ar = new ArrayList();
    }
}
