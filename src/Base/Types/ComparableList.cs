/*
 * A string list whose Equals hands the comparison to the ContentEquals extension. It can be built
 * empty, or from any string sequence whose items are copied in.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    /// <summary>
    /// A comparable <see cref="List{T}"/> that allows for structure-independent comparison (i.e. ["a", "b"] == ["b", "a"]) 
    /// </summary>
    public class ComparableList : List<string>
    {

        public ComparableList()
        {
            
        }
        
        public ComparableList(IEnumerable<string> list): base(list)
        {
            
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            
            // Equality holds only against another ComparableList, so a plain List<string> with the
            // same items compares unequal.
            return obj is ComparableList cl && Equals(cl);
        }
        
        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
