using System.Collections.Generic;
using System.Windows.Media;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// How result rows that meet the style's conditions are drawn. Enabled styles are tried in
    /// Order, and the first whose conditions hold styles the row.
    /// </summary>
    public class SearchResultStyle
    {
        public string Name { get; set; }

        public int Order { get; set; }

        public bool Enabled { get; set; }

        public Color Background { get; set; }

        public Color Foreground { get; set; }

        public double Opacity { get; set; }

        public string FontFamilyType { get; set; }

        public double FontSize { get; set; }

        public string FontStyleType { get; set; }

        public string FontWeightType { get; set; }

        public List<StyleCondition> Conditions { get; set; } = new List<StyleCondition>();
    }
}
