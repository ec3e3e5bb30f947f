/*
 * A string-keyed dictionary whose Equals hands the comparison to the ContentEquals extension. The
 * constructor copies the entries of an existing dictionary into the new instance.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    /// <summary>
    /// A comparable <see cref="Dictionary{TKey,TValue}"/> that allows for structure-independent comparison (i.e. ["a", "b"] == ["b", "a"]) 
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {

        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Equality holds only against another ComparableDictionary, so a plain Dictionary with
            // the same entries compares unequal.
            return obj is ComparableDictionary cd && Equals(cd);
        }
        
        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
