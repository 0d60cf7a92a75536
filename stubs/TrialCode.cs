// Stand-in for the trial code that the EAGetMail library hides and that this project does not
// decode. It returns a fixed placeholder, which the library's licence check refuses: every job
// that needs a MailClient or a Mail object stops there. The example and the tests compile this
// file (linked) and pass its value to new MailClient(...) and new Mail(...).
namespace EAGetMail
{
    /// <summary>
    /// Stand-in for the library's hidden trial code.
    /// </summary>
    internal static class TrialCode
    {
        /// <summary>
        /// Returns the fixed placeholder that callers pass as the licence code.
        /// </summary>
        public static string Placeholder()
        {
            return "TrialCodePlaceholder";
        }
    }
}
