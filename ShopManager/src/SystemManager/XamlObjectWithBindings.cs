/*
 * Produces XAML text for a control with extra attributes and child elements inserted. The source
 * is RawXaml when given, otherwise XamlWriter's output for Control. The text is normalized so the
 * root has an explicit closing tag, and xmlns attributes are removed. Properties are then added to
 * the root's opening tag and printed children are placed before its closing tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Markup;

namespace SystemManager
{
    public class XamlObjectWithBindings
    {
        public object Control { get; set; }
        public List<string> Properties { get; set; }
        public List<XamlObjectWithBindings> Children { get; set; }
        public Int16 Width { get; set; }
        public string RawXaml { get; set; }
        public string Print(int? row = null, int? column = null)
        {
            // Each call with a row or column appends to Properties. For example, a call with row 2
            // adds Grid.Row="2", and repeated calls add the attributes again.
            if (row != null || column != null)
            {
                if (Properties == null)
                    Properties = new List<string>();
                Properties.Add((row != null ? string.Format(" Grid.Row=\"{0}\"", row) : "") + (column != null ? string.Format(" Grid.Column=\"{0}\"", column) : ""));
            }
            string xaml;

            if(!string.IsNullOrWhiteSpace(RawXaml))
            {
                xaml = RawXaml;
            }
            else
            {
                xaml = XamlWriter.Save(Control);
            }

            // For example, <Button Content="A"/> becomes <Button Content="A"></Button>, giving the
            // pattern below a closing tag to match.
            xaml = Regex.Replace(xaml, @"^<([^\s,>]*)([^>]*)\/>", "<$1$2></$1>");
            xaml = Regex.Replace(xaml, @"(?:xmlns=""[\S]*""[\s]*)*", "");
            // The first group takes the text before the first ">", and the greedy middle group
            // runs up to the last closing tag, so attributes go on the root and children go at its
            // end.
            string pattern = @"([^>]*)>(.*)(</.*>)";
            string propertiesXaml = "";
            if (Properties != null && Properties.Any())
                propertiesXaml = string.Join(" ", Properties) ?? "";
            string childrenXaml = "";
            if(Children != null)
                childrenXaml = string.Join(" ", Children.Select(c => c.Print()));

            string replacement = @"$1 " + propertiesXaml + ">$2" + childrenXaml + "$3";

            return "\t" + Regex.Replace(xaml, pattern, replacement); ;
        }
    }
}
