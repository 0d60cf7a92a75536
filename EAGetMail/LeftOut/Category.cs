namespace EAGetMail
{
    /// <summary>
    /// Category structure class
    /// </summary>
    public sealed class Category
    {
        /// <summary>
        /// Create a new Category object with specified category name
        /// </summary>
        /// <param name="name">category name</param>
        public Category(string name)
        {
            // Name may be set to null here; the "" initialiser is always overwritten.
            m_name = name;
        }

        private string m_name = "";

        /// <summary>
        /// Get or set the category name
        /// </summary>
        public string Name
        {
            get { return m_name; }
            // CategoryCollection checks name uniqueness only when adding, so renaming a contained
            // category can leave two entries with equal names.
            set{ m_name = value;}
        }
}

}
