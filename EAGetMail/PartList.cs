/*
 * Keeps a list of MIME parts on top of ArrayList, rejecting any value whose exact runtime type
 * name is not EAGetMail.MimePart when it arrives through the object-typed Add, Insert or indexer
 * setter. The typed Add overloads skip that check, and the range methods are refused.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    /// <summary>
    ///	Class PartList used to hold MimePart objects.
    /// </summary>
    internal class PartList : ArrayList
    {
        public PartList() : base()
        {
        }

        /// <summary>
        /// The full type name is compared exactly, so a subclass of MimePart is rejected, and a
        /// null value throws NullReferenceException from GetType.
        /// </summary>
        public override int Add(object value)
        {
            string strClassName = value.GetType().ToString();
            if (String.Compare(strClassName, "EAGetMail.MimePart") != 0)
            {
                throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }

            return base.Add(value);
        }

        /// <summary>
        /// The compiler picks this overload when the argument's static type is MimePart, so no
        /// type-name check runs.
        /// </summary>
        public int Add(MimePart value)
        {
            return base.Add(value);
        }

        /// <summary>
        /// An argument whose static type is Attachment binds here and is stored without the
        /// MimePart name check.
        /// </summary>
        public int Add(Attachment value)
        {
            return base.Add(value);
        }

        public override void Insert(int index, object value)
        {
            string strClassName = value.GetType().ToString();
            if (String.Compare(strClassName, "EAGetMail.MimePart") != 0)
            {
                throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }

            base.Insert(index, value);
        }

        /// <summary>
        /// Bulk adds are refused so that every element enters through a single-item method.
        /// </summary>
        public override void AddRange(ICollection c)
        {
            throw new System.NotSupportedException();
        }

        public override void InsertRange(int index, ICollection c)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Reads pass through unchanged; only the setter applies the exact type-name check.
        /// </summary>
        public override object this[int index]
        {
            set
            {
                string strClassName = value.GetType().ToString();
                if (String.Compare(strClassName, "EAGetMail.MimePart") != 0)
                {
                    throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
                }

                base[index] = value;
            }

            get
            {
                return base[index];
            }
        }
    }
}
