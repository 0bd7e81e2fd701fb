/*
 * Result row holding a nullable version number and a byte-array definition.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class sp_helpdiagramdefinition_Result
    {
        public Nullable<int> version { get; set; }
        public byte[] definition { get; set; }
    }
}
