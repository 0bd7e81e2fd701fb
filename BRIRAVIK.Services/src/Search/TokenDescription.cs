using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A token the expression editor offers: its description and category, the text it inserts
    /// ("@" marks where the caret goes), its id in the path of its parent token, and the tokens
    /// below it.
    /// </summary>
    public class TokenDescription
    {
        public TokenDescription(string description, string category, string expressionValue, string id = null, TokenDescription parent = null)
        {
            Description = description;
            Category = category;
            ExpressionValue = expressionValue;
            Id = id;
            Parent = parent;
        }

        public string Description { get; }

        public string Category { get; }

        public string ExpressionValue { get; }

        public string Id { get; }

        public TokenDescription Parent { get; }

        public List<TokenDescription> SubOperations { get; set; }

        /// <summary>
        /// The token below parent with the description and category; null when there is none.
        /// </summary>
        public static TokenDescription Find(TokenDescription parent, string description, string category)
        {
            return parent?.SubOperations?.FirstOrDefault(o => o.Description == description && o.Category == category);
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
