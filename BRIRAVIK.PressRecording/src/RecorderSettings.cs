namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// A recorder's template settings: the template type and its comma-separated parameters,
    /// read by <see cref="Template.GetTemplate(RecorderSettings, TemplateType?, float, float, float)"/>.
    /// </summary>
    public class RecorderSettings
    {
        public TemplateType TemplateType { get; set; }

        public string TemplateSettings { get; set; }
    }
}
