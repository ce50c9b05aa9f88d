/*
 * Gives an object version a number and an author, compared by both.
 */
using System;

namespace AutomationMachine.Data.Types
{
    /// <summary>
    /// The version of an AM object: a number and the name of who made it.
    /// </summary>
    public class AMVersion : IEquatable<AMVersion>
    {
        public AMVersion()
        {
        }

        public AMVersion(int number, string author)
        {
            Number = number;
            Author = author;
        }

        public int Number { get; set; }

        public string Author { get; set; }

        public bool IsEmpty()
        {
            // Only the number counts, so version 0 with an author is still empty.
            return Number == 0;
        }

        public bool Equals(AMVersion other)
        {
            // Number and author must both match, so version 3 by two different authors is unequal
            // even though ToString shows 3 for each.
            return other != null && Number == other.Number && string.Equals(Author, other.Author);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as AMVersion);
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal versions hash alike.
            return HashCode.Combine(Number, Author);
        }

        public override string ToString()
        {
            return Number.ToString();
        }
    }
}
