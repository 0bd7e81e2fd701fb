using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// Business rules checked together, with the message shown when they are broken.
    /// </summary>
    [Serializable]
    public class BusinessRuleList : List<BusinessRule>
    {
        public Guid Id { get; set; }

        public string ErrorMessage { get; set; }
    }
}
