using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Adds support for comparing two ElementDescriptionViewModels to determine whether they are the same or not.
    /// </summary>
    class ElementDescriptionComparer : IEqualityComparer<ElementDescriptionViewModel>
    {
        /// <summary>
        /// Two descriptions count as equal when their ElementId values match, whatever their other
        /// properties hold. Two nulls are equal, and null never equals a non-null.
        /// </summary>
        public bool Equals(ElementDescriptionViewModel x, ElementDescriptionViewModel y)
        {
            //Check whether both compared objects are null.
            if (x == null && y == null)
                return true;

            //Check whether any of the compared objects is null.
            if (x == null || y == null)
                return false;

            //Check whether the ElementDescriptionViewModel' properties are equal.
            return x.ElementId == y.ElementId;
        }

        /// <summary>
        /// Must stay consistent with Equals, so the hash uses only ElementId. A null argument
        /// throws here, unlike in Equals.
        /// </summary>
        public int GetHashCode(ElementDescriptionViewModel obj)
        {
            //Get hash code for the ElementId field.
            return obj.ElementId.GetHashCode();
        }
    }
}
