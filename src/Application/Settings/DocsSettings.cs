namespace Application.Settings
{
    /// <summary>The "DocsSettings" section: the folder (absolute, or relative to the content root) that keeps uploaded documents.</summary>
    public class DocsSettings
    {
        public string DirPath { get; set; }
    }
}
